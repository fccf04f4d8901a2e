/*
 * Contract exposing online state and status text, with property change notification from
 * INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace Indigo.Services;

public interface IConnectivityService : INotifyPropertyChanged
{
    bool IsOnline { get; }

    string StatusText { get; }
}
