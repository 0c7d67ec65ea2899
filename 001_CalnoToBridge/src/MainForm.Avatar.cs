using System;
using System.Threading.Tasks;

namespace CalnoTo.Bridge
{
    internal sealed partial class MainForm
    {
        private Task ShowAvatarCameraPreview() { throw new NotImplementedException("issue 10"); }
    }
}
