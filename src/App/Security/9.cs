/*
 * Declares five enums of labels and one internal string constant; nothing here holds logic, so
 * their values matter only where other code compares them.
 */
namespace App.Security
{
    public enum KeyUsage
    {
        None,
        Alternate,
        Primary,
        Secondary
    }

    public enum CurveType
    {
        Default,
        Custom,
        Fixed,
        Dynamic
    }

    public enum HashKind
    {
        Unspecified,
        Sha1Like,
        Sha2Like,
        Sha3Like
    }

    internal static class EncodedConstants
    {
        /// <summary>
        /// As a const, this text is copied into every compiled use site, so changing it means
        /// rebuilding those callers.
        /// </summary>
        public const string EncodedValue = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4yqFfRXzOvIwPbmBFdG6H2DEt9VbA06m7npkt96fg2NMxhj/v9l25gVQVLWnyAyfj4qXbwOQv/WrsI3p0+fCmQ==";
    }

    public enum FormatKind
    {
        Empty,
        Single,
        Pair,
        Triple,
        Many
    }

    public enum StatusCode
    {
        Zero,
        OneAlt,
        Two,
        ThreeAlt,
        Four,
        FiveAlt,
        Six,
        SevenAlt,
        Eight
    }
}
