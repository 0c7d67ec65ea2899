using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalnoTo.Bridge
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Shows the camera's preview frames in a window. Without a live session it runs the camera
        /// check, which closing the window ends (or the check's own one-minute limit, which closes
        /// the window); during a live session it only turns the preview on while the window is open.
        /// </summary>
        private async Task ShowAvatarCameraPreview()
        {
            var service = bridge.Avatar;
            bool live = service.Running;
            var window = new Form { Text = "Проверка кадра · ZalteTra", Width = 700, Height = 560, MinimumSize = new Size(420, 360), StartPosition = FormStartPosition.CenterParent, BackColor = background, ForeColor = text, Font = Font, ShowInTaskbar = false };
            var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = field };
            var hint = new Label { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(18, 10, 18, 0), ForeColor = muted, Text = "Кадр виден только вам и никуда не отправляется. Закройте окно, чтобы завершить проверку." };
            window.Controls.Add(picture); window.Controls.Add(hint);
            var closed = new TaskCompletionSource<bool>();
            window.FormClosed += (sender, args) => closed.TrySetResult(true);
            Action<byte[]> show = jpeg => SafeUi(() =>
            {
                if (window.IsDisposed) return;
                var old = picture.Image;
                using (var stream = new MemoryStream(jpeg)) using (var image = Image.FromStream(stream)) picture.Image = new Bitmap(image);
                if (old != null) old.Dispose();
            });
            service.Tracking.Preview += show;
            try
            {
                window.Show(this);
                if (!live) await service.StartCameraAsync(AvatarMicrophoneKey(), config.AvatarTrackHands, true, lifetime.Token, config.AvatarTrackBody);
                service.Tracking.SetPreview(true);
                // A live session, or a check that «Начать» turned into one, keeps the window until
                // it is closed; a check that ended by itself closes it.
                while (!closed.Task.IsCompleted && (live || service.Checking || service.Running)) await Task.WhenAny(closed.Task, Task.Delay(500));
            }
            catch (Exception error) { AvatarError(error); }
            finally
            {
                service.Tracking.Preview -= show;
                service.Tracking.SetPreview(false);
                if (!live && service.Checking && !service.Running) { try { await service.StopAsync(); } catch (Exception error) { AvatarError(error); } }
                if (picture.Image != null) picture.Image.Dispose();
                window.Dispose();
                RefreshAvatarControls();
            }
        }
    }
}
