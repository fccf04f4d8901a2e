/*
 * Contract exposing online, websocket, reconnecting and banner-visibility state plus status text,
 * with property change notification.
 */
using System.ComponentModel;

namespace Indigo.Services;

public interface IRealtimeStatusService : INotifyPropertyChanged
{
    bool IsOnline { get; }

    bool IsWebsocketConnected { get; }

    bool IsReconnecting { get; }

    bool IsBannerVisible { get; }

    string StatusText { get; }
}
