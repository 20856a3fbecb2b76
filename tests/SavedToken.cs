using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BerlogaClient.Tests
{
    /// <summary>
    /// Puts back whatever token file the user had (or none) when a test is done with it.
    /// </summary>
    internal sealed class SavedToken : IDisposable
    {
        private static readonly string TokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BerlogaClient", "auth_token.txt");
        private readonly byte[] _before = File.Exists(TokenPath) ? File.ReadAllBytes(TokenPath) : null;

        public SavedToken(string token)
        {
            if (token == null) File.Delete(TokenPath);
            else PcAgentBridge.HandleWebMessage(null, "{\"type\":\"auth\",\"token\":\"" + token + "\"}");
        }

        public void Dispose()
        {
            if (_before == null) File.Delete(TokenPath);
            else File.WriteAllBytes(TokenPath, _before);
        }
    }
}
