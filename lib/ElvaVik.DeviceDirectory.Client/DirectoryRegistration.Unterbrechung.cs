namespace ElvaVik.DeviceDirectory.Client;

public sealed partial class DirectoryRegistration
{
    /// <summary>Closes the hub connection (the device is offline) and opens it again after <paramref name="dauer"/>.</summary>
    public async Task UnterbrecheAsync(TimeSpan dauer)
    {
        await _hub!.StopAsync();
        await Task.Delay(dauer);
        await _hub.StartAsync();
    }
}
