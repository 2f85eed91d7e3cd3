using ModelContextProtocol.Server;

namespace MultiRoomPlayer.Server;

// Placeholder until the MCP issue.
[McpServerToolType]
internal sealed class PlayerTools { }
