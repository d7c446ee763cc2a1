/*
 * Holds integer error codes as compile-time constants, grouped into server errors starting at 8001
 * and other client and connection errors starting at 8010.
 */
namespace ValnoLio.Miscellaneous
{
	/// <summary>
	/// Server error codes
	/// </summary>
	public static class ErrorCodes
	{
        //Server errors
        public const int METHOD_REJECTED = 8001;
		public const int SERVER_BUSY_WITH_OTHER_CLIENT_REQUEST = 8002;
        public const int ALREADY_OPEN = 8003;
        public const int CLIENT_CONFIGURATION_ERROR = 8004;
        
        //Other errors
        public const int CLIENT_SOCKET_ERROR = 8010;
        /// <summary>
        /// The numbers 8005 to 8009 are left unassigned between the two groups.
        /// </summary>
        public const int CLIENT_NOT_CONNECTED = 8011;
        public const int CLIENT_SOCKET_EXCEPTION = 8012;
        public const int TERMINAL_NOT_CONNECTED = 8013;
        public const int FORMAT_ERROR = 8014;
        public const int PROCESSING_PREVIOUS_COMMAND = 8015;
	}
}
