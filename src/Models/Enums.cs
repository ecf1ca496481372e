namespace SelreLor.Desktop.Models;

/// <summary>How hard the server's spam filter leans on a mailbox's mail.</summary>
public enum SpamAggressiveness { Off, Low, Medium, High }

/// <summary>What the server's filters decided for an incoming message.</summary>
public enum FilterOutcome { None, Whitelisted, Blacklisted, Blackholed, Spam }

/// <summary>A whitelist/blacklist/blackhole entry matches one address or a whole domain.</summary>
public enum EntryType { Email, Domain }

/// <summary>The AI providers a user can store a key for; Custom is the user's own endpoint.</summary>
public enum AiProvider { OpenAI, Anthropic, Gemini, Custom }

/// <summary>The kind of message being composed, sent to the server with it.</summary>
public enum DraftType { New, Reply, ReplyAll, Forward }
