/*
 * Load reads the file once under a lock and caches the result, and every later Load returns that
 * same object. Save replaces the cached object and writes it back whole as indented JSON,
 * recording any write error in LastSaveError.
 */
using System.Text.Json;

namespace IxneLia.Core.Config;

/// <summary>
/// 本地配置（%LocalAppData%/IxneLia/config.json）的读写。
/// 全程只有一份内存中的 <see cref="AppConfig"/>：各处 Load 拿到的是同一个实例，
/// 避免某处整份保存时覆盖掉别处刚改过的设置。文件缺失或损坏时使用默认值。
/// </summary>
public sealed class ConfigService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;
    private readonly object _gate = new();
    private AppConfig? _current;

    public ConfigService(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxneLia", "config.json");
    }

    /// <summary>最近一次保存失败的原因；保存成功后清空。</summary>
    public string? LastSaveError { get; private set; }

    public AppConfig Load()
    {
        lock (_gate)
        {
            // The cached instance wins even if the file has changed on disk since it was read.
            if (_current is not null) return _current;
            try
            {
                if (File.Exists(_path))
                    _current = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(_path), Options);
            }
            catch { /* 读不出来就用默认配置 */ }
            return _current ??= new AppConfig();
        }
    }

    public bool Save(AppConfig config)
    {
        lock (_gate)
        {
            // The cache is updated before the write, so even a failed save changes what Load
            // returns for the rest of this run.
            _current = config;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(config, Options));
                LastSaveError = null;
                return true;
            }
            catch (Exception ex)
            {
                LastSaveError = ex.Message;
                return false;
            }
        }
    }
}
