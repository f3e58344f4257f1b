/*
 * Contract exposing the path of a directory used for temporary data.
 */
namespace Evvovik.LoggingForwarderService
{
    public interface ITempDataDirectory
    {
        string DirPath { get; }
    }
}
