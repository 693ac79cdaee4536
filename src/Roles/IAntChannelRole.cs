namespace AntInterface.Roles;

/// <summary>
/// Eine Rolle belegt einen festen Kanal des ANT+ USB-Sticks (siehe
/// <see cref="PowerBroadcastRole"/> für die Kanalaufteilung).
/// </summary>
internal interface IAntChannelRole
{
    void Start();

    void Stop();
}
