/*
 * Contract that returns an Aes cipher instance from the .NET cryptography library.
 */
using System.Security.Cryptography;

namespace Evvovik.LoggingForwarderService
{
    public interface IAesFactory
    {
        Aes Create();
    }
}
