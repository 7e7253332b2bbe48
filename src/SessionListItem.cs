using System.ComponentModel;

namespace BelvaTix.DesktopClient;

internal sealed class SessionListItem
{
    public static SessionListItem From(RemoteSessionInfo session)
    {
        var safeName = string.IsNullOrWhiteSpace(session.Name)
            ? MainWindow.FormatDeviceIdForSessionList(session.DeviceId)
            : session.Name;
        var formattedId = MainWindow.FormatDeviceIdForSessionList(session.DeviceId);
        return new SessionListItem
        {
            DeviceId = session.DeviceId,
            Name = safeName,
            DisplayName = safeName,
            FormattedDeviceId = formattedId,
            LastConnectedText = session.LastConnectedAtUtc == default
                ? ""
                : session.LastConnectedAtUtc.LocalDateTime.ToString("dd.MM.yyyy HH:mm")
        };
    }

    public string DeviceId { get; init; } = "";
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string FormattedDeviceId { get; init; } = "";
    public string LastConnectedText { get; init; } = "";
}
