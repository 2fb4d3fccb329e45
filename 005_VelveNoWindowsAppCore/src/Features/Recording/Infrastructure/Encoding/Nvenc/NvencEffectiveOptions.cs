// The native encoder keeps the options of its recording under this name; they are the recording's
// effective options.
global using NvencEffectiveOptions = VelveNo.WindowsApp.Core.Features.Recording.Domain.Models.EffectiveRecordingOptions;
