/*
 * Locale choices numbered 1 to 3, with None as the zero default.
 */
namespace SupportLib
{
    public enum LocalizationType
    {
        None = 0,
        Ru = 1,
        En = 2,
        Cn = 3
    }
}
