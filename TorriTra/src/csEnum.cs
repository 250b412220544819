namespace TorriTra
{
    public class csEnum
    {
        public csEnum()
        {
        }

        // Reference points an override can originate at
        public enum RefPointType
        {
            /// <summary>
            /// Refers to the compartment bound of the same name.
            /// </summary>
            Aft,
            Fore,
            Port,
            Starboard,
            Top,
            Bottom
        }

        // Result of a database operation
        public enum DatabaseResult
        {
            /// <summary>
            /// Outcome codes returned by database helpers.
            /// </summary>
            Success,
            AlreadyExists,
            NotFound,
            Failed,
            GeneralError_NotHandled
        }
    }
}
