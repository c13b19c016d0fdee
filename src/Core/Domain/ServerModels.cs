using System.Text.Json;

namespace ScreenShh.Core.Domain;

/// <summary>The folder a capture goes to by default, as the preview shows it.</summary>
public sealed class DefaultFolderInfo
{
    public long Id { get; set; }
    public string Project { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>One upload folder of the team server (GET /api/folders).</summary>
public sealed class FolderInfo
{
    public long Id { get; set; }
    public long? ParentId { get; set; }
    public string Name { get; set; } = "";
    public string Project { get; set; } = "";
    public string? ProjectDisplayName { get; set; }
    public string? CompanyName { get; set; }
    public string? OpenUrl { get; set; }
    public string? CoverUrl { get; set; }
    public bool IsPrivate { get; set; }
    public bool IsDefaultScreenshotTarget { get; set; }
    public bool IsDefaultVideoTarget { get; set; }
    public bool IsScreenshhFavorite { get; set; }
}

public sealed class FolderTarget
{
    public long? FolderId { get; set; }
}

public sealed class FolderDefaults
{
    public FolderTarget? Screenshot { get; set; }
    public FolderTarget? Video { get; set; }
}

/// <summary>The folder list as the server sends it and as FoldersForm.SetFoldersRaw reads it.</summary>
public sealed class FoldersResponse
{
    public int Total { get; set; }
    public List<FolderInfo>? Folders { get; set; }
    public List<FolderInfo>? Favorites { get; set; }
    public FolderDefaults? Defaults { get; set; }
}

public sealed class UploadRequest
{
    public string FilePath { get; set; } = "";
    /// <summary>"screenshot" or "video".</summary>
    public string Kind { get; set; } = "";
    public string? Description { get; set; }
    public string? Title { get; set; }
    public long? FolderId { get; set; }
    public string? Project { get; set; }
}

public sealed class UploadRef
{
    /// <summary>A number or a string, as the server gives it.</summary>
    public object? Id { get; set; }
    public string? Url { get; set; }
}

public sealed class UploadResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public UploadRef? Ref { get; set; }
    /// <summary>The server already held the same file in that folder.</summary>
    public bool Deduplicated { get; set; }
    public static UploadResult Fail(string error) => new() { Success = false, ErrorMessage = error };
}

/// <summary>A code-assistant workflow run claimed from the server.</summary>
public sealed class CodexRun
{
    public long Id { get; set; }
    public string? Status { get; set; }
    public string? Prompt { get; set; }
    public string? ProjectKey { get; set; }
    public string? WorktreePath { get; set; }
    public string? CodexThreadId { get; set; }
    public long? ActionRunId { get; set; }
    public Dictionary<string, JsonElement>? Metadata { get; set; }
}

/// <summary>The outcome of a run, sent back with PATCH; null fields are left out.</summary>
public sealed class CodexRunPatch
{
    public string? Status { get; set; }
    public string? RuntimeKind { get; set; }
    public string? CodexThreadId { get; set; }
    public string? CodexTaskId { get; set; }
    public string? EventType { get; set; }
    public string? Message { get; set; }
    public string? Summary { get; set; }
    public string? Error { get; set; }
    public object? ErrorDetails { get; set; }
    public object? PatchSummary { get; set; }
}
