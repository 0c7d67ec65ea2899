using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalnoTo.Bridge
{
    internal sealed class AvatarMicrophone : IDisposable
    {
        public event Action<double> Level;
        public event Action<string> Failed;
        public static List<AvatarMicrophoneChoice> Devices() { throw new NotImplementedException("issue 9"); }
        public void Start(string key) { throw new NotImplementedException("issue 9"); }
        public void Stop() { }
        public Task StopAsync() { return Task.CompletedTask; }
        public void Dispose() { }
    }
}
