/*
 * Plays short WAV effects and a looping background track through NAudio, reading each effect file
 * from a sounds folder once and keeping its bytes in memory. Play throttles the shared "click"
 * name and loads bytes on the caller's thread. It then hands them to a thread-pool task that owns
 * a fresh output device for that one effect. Background music keeps one reader and one device in
 * fields; StartBgm stops the previous track first, and the Volume setter reaches into the live
 * reader. Dispose stops the music and drops the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NAudio.Wave;

namespace ObviZo.Audio;

/// <summary>
/// 音效管理器
/// 使用 NAudio 播放 WAV 音效，支持敲击声、鼠标声、背景音乐
/// </summary>
public class SoundManager : IDisposable
{
    private readonly string _soundsRoot;
    /// <summary>
    /// Keyed by sound name without extension; once a file is read it is not read again, even if it
    /// changes on disk.
    /// </summary>
    private readonly Dictionary<string, byte[]> _cache = new();
    private WaveOutEvent? _bgmDevice;
    private AudioFileReader? _bgmReader;
    /// <summary>
    /// MinValue makes the first click always pass the 80 ms check.
    /// </summary>
    private DateTime _lastClickTime = DateTime.MinValue;
    private float _volume = 0.5f;

    public bool Enabled { get; set; } = true;
    public bool KeystrokeSoundEnabled { get; set; } = true;
    public bool MouseClickSoundEnabled { get; set; } = true;
    public float Volume
    {
        get => _volume;
        set
        {
            // The value is not clamped here; it goes unchanged to each new effect device and,
            // scaled by 0.6, to the music reader (0.5 becomes 0.3).
            _volume = value;
            if (_bgmReader != null) _bgmReader.Volume = value * 0.6f; // BGM 比敲击稍低
        }
    }
    public bool BgmEnabled { get; set; } = true; // 游戏内背景音乐

    public SoundManager(string soundsRoot)
    {
        _soundsRoot = soundsRoot;
        // Creating the folder up front means a later lookup just finds no file rather than a
        // missing directory.
        if (!Directory.Exists(_soundsRoot))
            Directory.CreateDirectory(_soundsRoot);
    }

    /// <summary>
    /// 播放一个短音效（敲击声、鼠标声）
    /// </summary>
    public void Play(string name)
    {
        if (!Enabled) return;

        // 节流：click 80ms 内不重复播放
        if (name == "click")
        {
            var now = DateTime.Now;
            // PlayKeystroke and PlayMouseClick both use "click", so a key press and a mouse click
            // within 80 ms of each other share this throttle and the second one is dropped.
            if ((now - _lastClickTime).TotalMilliseconds < 80) return;
            _lastClickTime = now;
        }

        try
        {
            // Loading happens before Task.Run, so the cache is only touched on the calling thread;
            // a missing file plays nothing.
            byte[]? bytes = LoadCached(name);
            if (bytes is null) return;
            // Each effect gets its own WaveOut device, so overlapping sounds play independently;
            // the task is not awaited.
            _ = Task.Run(() =>
            {
                try
                {
                    using var ms = new MemoryStream(bytes);
                    using var wave = new WaveFileReader(ms);
                    using var device = new WaveOut
                    {
                        BufferMilliseconds = 40,
                        NumberOfBuffers = 2
                    };
                    device.Init(wave);
                    // Volume is read when the task runs, so a change made just after Play still
                    // applies to this effect.
                    device.Volume = Volume;
                    device.Play();
                    // Polling keeps the using scope open until playback ends; leaving earlier
                    // would dispose the device and reader in the middle of the sound.
                    while (device.PlaybackState == PlaybackState.Playing)
                        System.Threading.Thread.Sleep(20);
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// 播放键盘敲击音效
    /// </summary>
    public void PlayKeystroke()
    {
        if (!KeystrokeSoundEnabled) return;
        Play("click");
    }

    /// <summary>
    /// 播放鼠标点击音效
    /// </summary>
    public void PlayMouseClick()
    {
        if (!MouseClickSoundEnabled) return;
        Play("click");
    }

    /// <summary>
    /// 读取音效文件到内存（缓存）
    /// </summary>
    private byte[]? LoadCached(string name)
    {
        if (_cache.TryGetValue(name, out var cached))
            return cached;

        string path = Path.Combine(_soundsRoot, name + ".wav");
        if (!File.Exists(path))
            return null;

        var data = File.ReadAllBytes(path);
        _cache[name] = data;
        return data;
    }

    /// <summary>
    /// 开始背景音乐（循环播放）
    /// </summary>
    public void StartBgm(string name = "bgm")
    {
        if (!BgmEnabled) return;
        // Stopping first releases any earlier device and reader, so at most one track plays and no
        // old instance is left in the fields.
        StopBgm();

        try
        {
            // An .mp3 is preferred and a .wav of the same name is the fallback; with neither, the
            // method returns with no music playing.
            string path = Path.Combine(_soundsRoot, name + ".mp3");
            if (!File.Exists(path))
                path = Path.Combine(_soundsRoot, name + ".wav");
            if (!File.Exists(path)) return;

            _bgmReader = new AudioFileReader(path)
            {
                Volume = Volume * 0.6f
            };
            _bgmDevice = new WaveOutEvent();
            _bgmDevice.Init(new LoopingStream(_bgmReader));
            _bgmDevice.Play();
        }
        catch { }
    }

    /// <summary>
    /// 停止背景音乐
    /// </summary>
    public void StopBgm()
    {
        try
        {
            _bgmDevice?.Stop();
            _bgmDevice?.Dispose();
            _bgmReader?.Dispose();
        }
        catch { }
        // The fields are cleared outside the try so they reset even when Stop or Dispose throws.
        _bgmDevice = null;
        _bgmReader = null;
    }

    public void Dispose()
    {
        StopBgm();
        _cache.Clear();
    }

    /// <summary>
    /// 循环播放流装饰器
    /// </summary>
    private class LoopingStream : WaveStream
    {
        private readonly WaveStream _source;

        public LoopingStream(WaveStream source) => _source = source;

        public override WaveFormat WaveFormat => _source.WaveFormat;
        public override long Length => _source.Length;
        public override long Position
        {
            get => _source.Position;
            set => _source.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = _source.Read(buffer, offset + total, count - total);
                if (read == 0)
                {
                    // A zero read at position zero means the source is empty; breaking here
                    // prevents an endless loop and returns the bytes gathered so far.
                    if (_source.Position == 0) break;
                    _source.Position = 0;
                }
                total += read;
            }
            return total;
        }
    }
}
