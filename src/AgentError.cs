namespace IxvoZo;

/// An error whose message is shown to the user as it is.
public class AgentError(string message) : Exception(message);
