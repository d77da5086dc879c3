/*
 * Carries release notes across the restart that an update causes. Remember writes the target
 * version, the previous version and the notes as JSON before the update. On the next start,
 * TakeFor reads that file and hands it back only if the running version equals the target. The
 * record is single-use: TakeFor deletes it whenever it is given a version.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxneLia.App.Services;

/// <summary>
/// 更新器不会在替换后返回会话上下文；应用更新前暂存目标版本和更新说明，重启后按当前版本确认。
/// </summary>
public sealed class UpdateNoticeStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Per-user location: IxneLia\pending-update.json under local application data.
    /// </summary>
    public static UpdateNoticeStore Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxneLia", "pending-update.json"));

    private readonly string _path;

    public UpdateNoticeStore(string path)
    {
        _path = path;
    }

    public void Remember(string version, string? fromVersion, string? notesMarkdown)
    {
        try
        {
            var folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            var notice = new PendingUpdateNotice
            {
                Version = version,
                FromVersion = fromVersion,
                NotesMarkdown = notesMarkdown,
                RecordedAt = DateTimeOffset.Now
            };
            // Overwrites any earlier record, so only the latest pending update is kept.
            File.WriteAllText(_path, JsonSerializer.Serialize(notice, Options));
        }
        catch
        {
            // 记录失败不应阻断更新，只是不弹更新记录而已
        }
    }

    public PendingUpdateNotice? TakeFor(string? currentVersion)
    {
        if (string.IsNullOrEmpty(currentVersion))
        {
            // Returns before the delete, so the record stays on disk for a later call.
            return null;
        }

        PendingUpdateNotice? notice = null;
        try
        {
            if (File.Exists(_path))
            {
                notice = JsonSerializer.Deserialize<PendingUpdateNotice>(File.ReadAllText(_path), Options);
            }
        }
        catch
        {
            notice = null;
        }

        // Deleted even when unreadable or for another version. For example, a record for 1.2.0
        // read by a build still at 1.1.0 is dropped and yields null.
        TryDelete();
        if (notice is null || string.IsNullOrEmpty(notice.Version))
        {
            return null;
        }
        if (!string.Equals(notice.Version, currentVersion, StringComparison.Ordinal))
        {
            return null;
        }
        return notice;
    }

    private void TryDelete()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch
        {
            // 会话记录删除失败只影响本次启动显示，下一个版本会重写记录
        }
    }
}

public sealed class PendingUpdateNotice
{
    /// <summary>
    /// Defaults to empty, so JSON without a Version reads as no notice.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    public string? FromVersion { get; set; }
    public string? NotesMarkdown { get; set; }
    public DateTimeOffset RecordedAt { get; set; }
}
