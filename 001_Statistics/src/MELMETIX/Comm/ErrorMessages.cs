namespace MELMETIX.Comm
{
	public static class ErrorMessages
	{
		/// <summary>
		/// Makes the text of a client error from the failure text a server sent.
		/// </summary>
		public static string ParseErrorMessage (string serverText)
		{
			var message = (serverText ?? string.Empty).TrimEnd ('\0', ' ', '\r', '\n');
			if (message.Length == 0)
				return "The server reported an error";
			return "Server error: " + message;
		}
	}
}
