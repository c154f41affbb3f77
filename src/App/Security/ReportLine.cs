using System.Collections.Generic;

namespace App.Security;

/// <summary>
/// One checklist row; Action is Zero and ActionText null when the row offers no action.
/// </summary>
public sealed class ReportLine(string title, CurveType level, string message, StatusCode action, string? actionText)
{
    public string Title() => title;

    public CurveType Level() => level;

    public string Message() => message;

    public StatusCode Action() => action;

    public string? ActionText() => actionText;
}

public sealed class HelpSection(string title, string intro, IReadOnlyList<HelpItem> items)
{
    public string Title() => title;

    public string Intro() => intro;

    public IReadOnlyList<HelpItem> Items() => items;
}

public sealed class HelpItem(string text, StatusCode action, string? actionText)
{
    public string Text() => text;

    public StatusCode Action() => action;

    public string? ActionText() => actionText;
}
