namespace Seamless.Client;

public enum LinkState
{
    /// <summary>Not connected yet: nothing has been tried.</summary>
    Offline,
    /// <summary>Первое подключение.</summary>
    Connecting,
    /// <summary>Подключено, normal-режим.</summary>
    Online,
    /// <summary>Соединение потеряно, идёт переподключение.</summary>
    Reconnecting,
    /// <summary>Сервер недоступен: первый запуск (не дождались) или переподключение исчерпано.</summary>
    Failed,
    /// <summary>Штатное завершение.</summary>
    Closed,
    /// <summary>The server ended the session on purpose (logoff, taken by another device or window).</summary>
    Ended,
}
