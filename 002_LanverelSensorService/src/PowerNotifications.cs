/*
 * Tells the fan engine when the machine goes to sleep and when it wakes, so it can hold its curves
 * across the gap and re-read the fans on resume instead of reacting to a stale reading.
 */
using Lanverel.SensorService.Fans.Control;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Lanverel.SensorService;

internal sealed class PowerNotifications : IHostedService
{
    private readonly FanControlEngine _engine;
    private readonly ILogger<PowerNotifications> _logger;

    public PowerNotifications(FanControlEngine engine, ILogger<PowerNotifications> logger)
    {
        _engine = engine;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        return Task.CompletedTask;
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        try
        {
            if (e.Mode == PowerModes.Suspend)
            {
                _logger.LogInformation("the machine is going to sleep");
                _engine.NoteSuspend();
            }
            else if (e.Mode == PowerModes.Resume)
            {
                _logger.LogInformation("the machine woke up");
                _engine.NoteResume();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "the fan engine did not take the {Mode} notice", e.Mode);
        }
    }
}
