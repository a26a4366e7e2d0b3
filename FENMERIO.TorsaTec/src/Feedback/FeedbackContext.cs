namespace FENMERIO.TorsaTec.Feedback
{
	// This class is used to store the feedback context for the next saved feedback
	// This allow for an easy way to override the context for the feedback
	// without having to change the feedback submission code

	public static class FeedbackContext
	{
		public static string LastUserPrompt { get; set; }
        public static string LastModelResponse { get; set; }
        public static string CustomContext { get; set; }
    }
}
