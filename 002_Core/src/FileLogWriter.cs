using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Seamless.Core;

/// <summary>
/// Log em arquivo, um por dia e por programa, rotacionado por tamanho, cada programa com o seu prefixo.
/// A gravação nunca derruba o programa: qualquer falha de E/S é engolida.
///
/// Linhas repetidas viram uma linha de resumo em vez de se repetir; as linhas abaixo de aviso são
/// limitadas por segundo; e uma exceção operacional vai como motivo na própria linha, sem o rastreio
/// inteiro.
/// </summary>
public sealed class FileLogWriter : IDisposable
{
    // Categoria cujas linhas de informação são gravadas mesmo com o nível mínimo acima de informação.
    public const string AlwaysInformationCategory = "Metrics";

    private readonly string _dir;
    private readonly string _prefix;
    private readonly int _retentionDays;
    private readonly long _maxBytes;
    private readonly object _gate = new();
    private StreamWriter _writer;
    private DateTime _day;
    private int _part;
    private long _bytes;
    private bool _dirty;
    private readonly Timer _flusher;   // grava a cada segundo os resumos pendentes e o que ficou no buffer

    /// <summary>Onde os arquivos ficam, para o programa oferecer abertura e envio ao suporte.</summary>
    public string Directory => _dir;

    /// <summary>Onde começa a gravar: o nível mínimo.</summary>
    public LogSeverity MinLevel { get; set; } = LogSeverity.Information;

    private string _path;

    private string _lastKey;
    private int _repeats;
    private LogSeverity _lastLevel;
    private string _lastCategory = "";

    /// <summary>Linhas abaixo de aviso que cabem em cada segundo.</summary>
    public int MaxLinesPerSecond { get; set; } = 200;

    private long _second;   // segundo corrente (Environment.TickCount64 / 1000)
    private int _inSecond;  // linhas gravadas nele
    private int _dropped;   // linhas deixadas de fora nele

    public FileLogWriter(string directory, string prefix, int retentionDays = 14,
        long maxFileBytes = 20 * 1024 * 1024)
    {
        _dir = directory; _prefix = prefix;
        _retentionDays = Math.Max(1, retentionDays);
        _maxBytes = maxFileBytes;
        System.IO.Directory.CreateDirectory(_dir);
        Cleanup();
        // A cada segundo: resumos de repetição pendentes e o aviso de limite de vazão no fim de cada segundo.
        _flusher = new Timer(_ => Flush(), null, 1000, 1000);
    }

    public void Flush()
    {
        try
        {
            lock (_gate)
            {
                FlushSummaries(Environment.TickCount64 / 1000);
                if (_writer is not null && _path is not null && !File.Exists(_path))
                {
                    // O arquivo foi removido por fora: gravar no descritor antigo deixaria o programa sem
                    // registro pelo resto da sessão. Recomeçar cria o arquivo de novo.
                    try { _writer.Dispose(); } catch { }
                    _writer = null;
                    EnsureWriter();
                    _dirty = true;
                }
                if (!_dirty || _writer is null) return;
                _writer.Flush();
                _dirty = false;
            }
        }
        catch { }
    }

    /// <summary>Se uma linha deste nivel/categoria e gravada: informação da categoria "Metrics" sempre, o resto a partir do nivel minimo.</summary>
    public bool IsEnabled(LogSeverity level, string category = null)
        => level >= MinLevel
        || (level == LogSeverity.Information && category == AlwaysInformationCategory);

    public static LogSeverity Parse(string text, LogSeverity fallback = LogSeverity.Information)
        => Enum.TryParse(text, ignoreCase: true, out LogSeverity l) ? l : fallback;

    /// <summary>
    /// Substitui quebra de linha por um marcador e caractere de controle fora de tabulação por "?", para
    /// uma linha de log não virar duas no arquivo.
    /// </summary>
    private static string OneLine(string message)
    {
        if (!message.Any(char.IsControl)) return message; // caso comum: nenhum caractere de controle
        var sb = new StringBuilder(message.Length + 8);
        for (int i = 0; i < message.Length; i++)
        {
            char c = message[i];
            if (c == '\r' && i + 1 < message.Length && message[i + 1] == '\n') continue;
            sb.Append(c == '\n' || c == '\r' ? " ⏎ " : c == '\t' ? "\t" : char.IsControl(c) ? "?" : c.ToString());
        }
        return sb.ToString();
    }

    /// <summary>
    /// Exceção operacional (E/S, rede, tempo esgotado, cancelamento, criptografia, JSON, Win32): vai como
    /// motivo em uma linha; todo o resto é estrutural e vai com o rastreio inteiro.
    /// </summary>
    // AggregateException só conta pela única causa interna; com outra forma é estrutural.
    public static bool IsOperational(Exception ex) => ex switch
    {
        AggregateException { InnerExceptions.Count: 1 } ae => IsOperational(ae.InnerExceptions[0]),
        System.Security.Cryptography.CryptographicException
            or IOException or UnauthorizedAccessException or TimeoutException
            or OperationCanceledException or System.Net.Http.HttpRequestException
            or System.Net.Sockets.SocketException or System.Net.WebSockets.WebSocketException
            or System.Security.Authentication.AuthenticationException
            or System.ComponentModel.Win32Exception or System.Text.Json.JsonException => true,
        _ => false,
    };

    /// <summary>
    /// Tipo e mensagem da exceção e das internas, até quatro níveis e sem repetir, em uma linha.
    /// </summary>
    public static string Reason(Exception ex)
    {
        var parts = new List<string>();
        for (var e = ex; e is not null && parts.Count < 4; e = e.InnerException)
        {
            var p = e.GetType().Name + ": " + e.Message;
            if (!parts.Contains(p)) parts.Add(p);
        }
        return string.Join(" ← ", parts);
    }

    /// <summary>
    /// Chamado em toda linha Error ou pior, com a mensagem em uma linha e, havendo exceção, o motivo.
    /// </summary>
    public Action<LogSeverity, string, string> OnError { get; set; }

    public void Write(LogSeverity level, string category, string message, Exception ex = null)
    {
        if (!IsEnabled(level, category)) return;
        if (level >= LogSeverity.Error) OnError?.Invoke(level, category, OneLine(message) + (ex is null ? "" : " (" + OneLine(Reason(ex)) + ")"));
        try
        {
            lock (_gate)
            {
                var key = category + "\x1" + message + "\x1" + ex?.GetType().Name;
                if (key == _lastKey) { _repeats++; return; }   // repetições viram contagem no resumo
                var now = Environment.TickCount64 / 1000;
                FlushSummaries(now);
                _lastKey = key; _lastLevel = level; _lastCategory = category;
                // A vazão só conta as linhas abaixo de aviso: avisos, erros e crítico sempre passam.
                // A contagem fica sob o lock, porque o Timer de Flush zera os contadores sob ele.
                if (level < LogSeverity.Warning && ++_inSecond > MaxLinesPerSecond) { _dropped++; return; }

                WriteLine(level, category, message, ex);
            }
        }
        catch { }   // o log nunca pode derrubar quem chama
    }

    private void FlushSummaries(long now)
    {
        if (_repeats > 0)
        {
            var n = _repeats; _repeats = 0;
            WriteLine(_lastLevel, _lastCategory, $"(a linha acima se repetiu {n} vez(es))", null);
        }
        if (now != _second)
        {
            if (_dropped > 0)
                WriteLine(LogSeverity.Warning, "Log", $"{_dropped} linha(s) abaixo de aviso descartada(s): mais de {MaxLinesPerSecond} por segundo", null);
            _second = now; _inSecond = 0; _dropped = 0;
        }
    }

    private void WriteLine(LogSeverity level, string category, string message, Exception ex)
    {
        EnsureWriter();
        var lvl = level switch
        { LogSeverity.Trace => "TRC", LogSeverity.Debug => "DBG", LogSeverity.Information => "INF",
          LogSeverity.Warning => "WRN", LogSeverity.Error => "ERR", _ => "CRT" };
        // Falha operacional aparece como "(motivo)" na própria linha, sem o rastreio inteiro, a não ser
        // com o nível de depuração ligado.
        bool compact = ex is not null && MinLevel > LogSeverity.Debug && IsOperational(ex);
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {lvl} [{category}] {OneLine(message)}"
            + (compact ? " (" + OneLine(Reason(ex)) + ")" : "");
        _writer.WriteLine(line);
        _bytes += line.Length + 2;
        if (ex is not null && !compact)
            foreach (var l in ex.ToString().Split('\n'))   // exceção vai indentada como continuação
            { _writer.WriteLine("    " + l.TrimEnd('\r')); _bytes += l.Length + 6; }
        _dirty = true;
        // Avisos e erros vão na hora: são os que precisam sobreviver a uma queda imediata.
        if (level >= LogSeverity.Warning) { _writer.Flush(); _dirty = false; }
    }

    private void EnsureWriter()
    {
        var today = DateTime.Now.Date;
        if (_writer is not null && _day == today && _bytes < _maxBytes) return;
        if (_writer is not null && _day == today) _part++; else { _part = 0; _day = today; }
        _writer?.Dispose();
        _writer = null;   // an open that fails below must not leave the disposed writer in use
        string path;
        do { path = Path.Combine(_dir, $"{_prefix}-{today:yyyyMMdd}{(_part == 0 ? "" : "." + _part)}.log"); }
        while (File.Exists(path) && new FileInfo(path).Length >= _maxBytes && ++_part > 0);
        // No Windows o arquivo é aberto só com direito de acrescentar e herda as permissões da pasta.
        var fs = OperatingSystem.IsWindows()
            ? new FileInfo(path).Create(FileMode.Append, FileSystemRights.AppendData, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.None, null)
            : new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        _path = path;
        _writer = new StreamWriter(fs, new UTF8Encoding(false), 16 * 1024) { AutoFlush = false };
        _bytes = fs.Length; if (fs.Length == 0) _writer.WriteLine($"# {_prefix} log started {DateTime.Now:O} (pid {Environment.ProcessId})");
        _dirty = true;   // a primeira gravação do arquivo tem que entrar, mesmo sendo sem aviso de nível
        Cleanup();
    }

    private void Cleanup()
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-_retentionDays);
            foreach (var f in System.IO.Directory.EnumerateFiles(_dir, _prefix + "-*.log"))
                if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
        }
        catch { }
    }

    public void Dispose()
    {
        _flusher.Dispose();   // antes do lock: o timer pode estar dentro de Flush, que também toma o lock
        lock (_gate) { _writer?.Dispose(); _writer = null; }
    }
}
