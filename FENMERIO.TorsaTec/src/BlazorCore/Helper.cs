namespace FENMERIO.TorsaTec.BlazorCore
{
    /// <summary>
    /// Bootstrap CSS classes for conditions in markup; an empty string when nothing applies.
    /// </summary>
    public static class Helper
    {
        public static string ShowIf(bool condition) => condition ? string.Empty : "d-none";

        public static string HideIf(bool condition) => condition ? "d-none" : string.Empty;

        public static string DisableIf(bool condition) => condition ? "disabled" : string.Empty;
    }
}
