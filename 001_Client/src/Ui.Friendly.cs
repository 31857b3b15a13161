using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;

namespace Seamless.Client;

public static partial class Ui
{
    /// <summary>One sentence for the user about what went wrong.</summary>
    public static string Friendly(Exception ex) => ex switch
    {
        AggregateException { InnerExceptions.Count: 1 } a => Friendly(a.InnerExceptions[0]),
        HttpRequestException { StatusCode: { } code } => $"o servidor respondeu com o erro HTTP {(int)code} ({code}).",
        HttpRequestException { InnerException: { } inner } => Friendly(inner),
        AuthenticationException => "a conexão segura com o servidor falhou (certificado recusado).",
        SocketException => "o servidor não foi encontrado ou não aceitou a conexão.",
        WebSocketException => "a conexão com o servidor caiu.",
        TimeoutException or OperationCanceledException => "o servidor demorou demais para responder.",
        UnauthorizedAccessException => "acesso negado: " + OneLine(ex.Message),
        _ => OneLine(ex.Message),
    };

    static string OneLine(string text) => string.Join(' ', text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}
