namespace FENMERIO.TorsaTec.BlazorCore
{
    /// <summary>
    /// State of a long task shown in the progress modal. Progress is a fraction from 0 to 1, or
    /// null when the amount of work is not known.
    /// </summary>
    public class ProgressReport
    {
        public string Message { get; set; }
        public double? Progress { get; set; }
        public bool IsError { get; set; }
        public bool IsDone { get; set; }
    }
}
