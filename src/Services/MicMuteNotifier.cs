/*
 * Polls the mute flag of the default console capture device every 500 ms through NAudio's Core
 * Audio API. StateNotifier toasts when that flag changes.
 */
using NAudio.CoreAudioApi;

namespace ClickForge.Services;

/// <summary>Toasts when the default capture device is muted or unmuted; without a device, nothing.</summary>
public sealed class MicMuteNotifier : StateNotifier
{
    private MMDeviceEnumerator? _enumerator;

    public MicMuteNotifier() : base(TimeSpan.FromMilliseconds(500)) { }

    protected override bool? ReadState()
    {
        // Made on the first poll and reused afterwards.
        _enumerator ??= new MMDeviceEnumerator();
        // Without a default device, null makes StateNotifier skip this poll.
        if (!_enumerator.TryGetDefaultAudioEndpoint(DataFlow.Capture, Role.Console, out var device))
            return null;
        using (device)
            return device.AudioEndpointVolume.Mute;
    }

    protected override string? MessageFor(bool state) => state
        ? LocalizationService.Get("ToastMicMuted", "Microphone muted")
        : LocalizationService.Get("ToastMicUnmuted", "Microphone unmuted");
}
