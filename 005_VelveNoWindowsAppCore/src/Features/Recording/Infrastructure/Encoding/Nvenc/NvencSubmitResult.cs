/*
 * Three outcomes a submit can have: accepted, dropped for lack of a bitstream, or faulted.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;

// Result of NvencWorker.Submit.
internal enum NvencSubmitResult
{
    Submitted,

    DroppedNoBitstream,
    Faulted
}
