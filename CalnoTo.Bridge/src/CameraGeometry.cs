/*
 * Works out how a camera source is placed inside a shaped frame, and shows that placement so it
 * can be tuned. CameraGeometry.Transform combines the source's size, crop, rotation and flip with
 * a fit mode, zoom and pan to build a centred scene-item transform dictionary. Shape builds the
 * frame outline, and SaveMask renders that outline into a cached PNG mask. CameraPreviewForm
 * repaints a still image through the same Transform and Shape on every change. Once the dialog
 * closes, its properties expose the chosen values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace CalnoTo.Bridge {
internal static class CameraGeometry {
 /// <summary>
 /// Non-finite input returns the fallback instead of being clamped, so
 /// Clamp(double.NaN,100,300,100) gives 100, and so does Clamp(50,100,300,100).
 /// </summary>
 internal static double Clamp(double value,double min,double max,double fallback=0) { return Double.IsNaN(value)||Double.IsInfinity(value)?fallback:Math.Max(min,Math.Min(max,value)); }
 /// <summary>
 /// Width and height are the frame's inner size. Zoom is a percentage and pan runs from -100 to
 /// 100; both are clamped here, with non-finite values falling back to 100 and 0.
 /// </summary>
 internal static Dictionary<string,object> Transform(Dictionary<string,object> source,double width,double height,string fit,double zoom,double panX,double panY) {
  double sourceWidth=JsonUtil.Double(source,"sourceWidth",0), sourceHeight=JsonUtil.Double(source,"sourceHeight",0), left=JsonUtil.Double(source,"cropLeft",0), right=JsonUtil.Double(source,"cropRight",0), top=JsonUtil.Double(source,"cropTop",0), bottom=JsonUtil.Double(source,"cropBottom",0);
  // A 1920x1080 source cropped 100 on the left and on the right leaves 1720x1080. If less than one
  // pixel is left, or the frame is under one pixel, the method throws instead of dividing by zero
  // below.
  double visibleWidth=sourceWidth-left-right, visibleHeight=sourceHeight-top-bottom;
  if(visibleWidth<1||visibleHeight<1||width<1||height<1) throw new InvalidOperationException("Камера не передаёт изображение или полностью обрезана. Проверьте источник в OBS.");
  double rotation=JsonUtil.Double(source,"rotation",0), radians=rotation*Math.PI/180;
  // Bounding box of the rotated visible area: at 90 degrees a 1920x1080 area becomes 1080 wide and
  // 1920 tall, so the fit is measured against what actually shows.
  double rotatedWidth=Math.Abs(visibleWidth*Math.Cos(radians))+Math.Abs(visibleHeight*Math.Sin(radians));
  double rotatedHeight=Math.Abs(visibleWidth*Math.Sin(radians))+Math.Abs(visibleHeight*Math.Cos(radians));
  // Cover takes the larger ratio so the frame is filled and the overflow is cut off. Any other fit
  // value takes the smaller ratio so the whole picture fits. For 1920x1080 in a 400x400 frame,
  // that is 0.370 against 0.208.
  double baseScale=fit=="cover" ? Math.Max(width/rotatedWidth,height/rotatedHeight) : Math.Min(width/rotatedWidth,height/rotatedHeight);
  double scale=baseScale*Clamp(zoom,100,300,100)/100;
  // Pan can only move as far as the scaled image overhangs the frame, so an image that does not
  // overflow cannot be panned. Cover at zoom 150 gives scale 0.556, width 1067 and movementX 333,
  // so panX 50 puts positionX at 200+167=367.
  double movementX=Math.Max(0,(rotatedWidth*scale-width)/2), movementY=Math.Max(0,(rotatedHeight*scale-height)/2);
  // Alignment 0 anchors the item at its centre in OBS, so the position is the frame centre plus
  // the pan offset. Only the sign of the source scale is kept, which preserves a mirrored camera.
  return new Dictionary<string,object>{{"positionX",width/2+Clamp(panX,-100,100,0)*movementX/100},{"positionY",height/2+Clamp(panY,-100,100,0)*movementY/100},{"alignment",0},{"boundsType","OBS_BOUNDS_NONE"},{"rotation",rotation},{"scaleX",scale*(JsonUtil.Double(source,"scaleX",1)<0?-1:1)},{"scaleY",scale*(JsonUtil.Double(source,"scaleY",1)<0?-1:1)},{"cropLeft",left},{"cropRight",right},{"cropTop",top},{"cropBottom",bottom}};
 }

 /// <summary>
 /// Cut corners are 16% of the shorter side. For rounded, radius is a percentage of the shorter
 /// side clamped to 0..50, so 20 on a 200x100 frame gives 20-pixel corners. Unknown names, and
 /// rounded with a radius of zero or less, give a plain rectangle. The caller disposes the path.
 /// </summary>
 internal static GraphicsPath Shape(string shape,float width,float height,double radius) {
  var path=new GraphicsPath();
  if(shape=="circle"||shape=="oval") path.AddEllipse(0,0,width,height);
  else if(shape=="hexagon") path.AddPolygon(new[]{new PointF(width*.25f,0),new PointF(width*.75f,0),new PointF(width,height*.5f),new PointF(width*.75f,height),new PointF(width*.25f,height),new PointF(0,height*.5f)});
  else if(shape=="cut") { float cut=Math.Min(width,height)*.16f; path.AddPolygon(new[]{new PointF(cut,0),new PointF(width-cut,0),new PointF(width,cut),new PointF(width,height-cut),new PointF(width-cut,height),new PointF(cut,height),new PointF(0,height-cut),new PointF(0,cut)}); }
  else if(shape=="rounded"&&radius>0) { float r=(float)(Math.Min(width,height)*Clamp(radius,0,50)/100), d=r*2; path.AddArc(0,0,d,d,180,90); path.AddArc(width-d,0,d,d,270,90); path.AddArc(width-d,height-d,d,d,0,90); path.AddArc(0,height-d,d,d,90,90); path.CloseFigure(); }
  else path.AddRectangle(new RectangleF(0,0,width,height));
  return path;
 }

 /// <summary>
 /// Draws a white shape on a transparent background. The file name holds the radius truncated to an
 /// integer, so 12.2 and 12.7 share one file, and an existing file is returned without redrawing.
 /// </summary>
 internal static string SaveMask(string shape,int width,int height,double radius) {
  var folder=Path.Combine(ConfigStore.DirectoryPath,"CameraMasks"); Directory.CreateDirectory(folder);
  var file=Path.Combine(folder,shape+"-"+width+"x"+height+"-"+((int)radius)+".png"); if(File.Exists(file)) return file;
  // A unique temporary name keeps concurrent callers from overwriting each other's output before
  // the move.
  var temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
  // Supersampling makes shapes (especially circles/ovals) clean in OBS.
  using(var supersampled=new Bitmap(width*2,height*2,System.Drawing.Imaging.PixelFormat.Format32bppArgb)) using(var graphics=Graphics.FromImage(supersampled)) using(var path=Shape(shape,width*2,height*2,radius)) { graphics.Clear(Color.Transparent); graphics.SmoothingMode=SmoothingMode.AntiAlias; graphics.FillPath(Brushes.White,path); using(var bitmap=new Bitmap(width,height,System.Drawing.Imaging.PixelFormat.Format32bppArgb)) using(var scaled=Graphics.FromImage(bitmap)) { scaled.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; scaled.DrawImage(supersampled,0,0,width,height); bitmap.Save(temp,System.Drawing.Imaging.ImageFormat.Png); } }
  // File.Move throws if another writer created the target in between; that writer's file is the
  // same mask, so it is used and this copy dropped.
  try { File.Move(temp,file); } catch(IOException) { File.Delete(temp); if(!File.Exists(file)) throw; } // make the final PNG write atomic
  return file;
 }
}

/// <summary>
/// Modal dialog. Apply and Cancel close it only through DialogResult, and the chosen settings are
/// read from the public properties.
/// </summary>
internal sealed class CameraPreviewForm : System.Windows.Forms.Form {
 readonly CameraPreviewData data; readonly FrameDescriptor frame; readonly System.Windows.Forms.Panel preview;
 readonly System.Windows.Forms.TrackBar zoom,panX,panY; readonly System.Windows.Forms.ComboBox fit; readonly System.Windows.Forms.CheckBox follow;
 public CameraPreviewForm(FrameDescriptor frame,FrameBinding binding,CameraPreviewData data) {
  this.frame=frame; this.data=data; Text="Настроить кадр камеры"; Size=new Size(800,720); MinimumSize=new Size(650,640); StartPosition=System.Windows.Forms.FormStartPosition.CenterParent; Font=new Font("Segoe UI",10); BackColor=Color.FromArgb(25,21,31); ForeColor=Color.White;
  // Rows: 0 holds the hint, 1 the preview in the remaining height, 2 to 5 the fit box and three
  // sliders, 6 the checkbox, and 7 the buttons.
  var layout=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=2,RowCount=8,Padding=new System.Windows.Forms.Padding(18)};
  layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute,170)); layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100)); layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize)); layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent,100)); for(int i=0;i<4;i++) layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,48)); layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,38)); layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,52));
  // The hint wraps at a MaximumSize that tracks the layout width minus 40, never below 280.
  var hint=new System.Windows.Forms.Label(); hint.Dock=System.Windows.Forms.DockStyle.Fill; hint.Text="Настройте положение лица: приближение и сдвиг работают и в прямоугольной камере. Изменения попадут в эфир после «Применить».\n\nBridge создаст сцену «ФИ · Камера — "+binding.SourceName+"» и добавит её в вашу сцену OBS. Внутри будут камера, обрезка и маска. Исходный источник сохранится, но будет скрыт здесь, чтобы изображение не дублировалось. «Вернуть расположение» вернёт его на место."; hint.ForeColor=Color.Silver; layout.Controls.Add(hint,0,0); layout.SetColumnSpan(hint,2); hint.AutoSize=true; hint.Margin=new System.Windows.Forms.Padding(0,0,0,12); hint.MaximumSize=new Size(720,0); layout.Resize+=(a,b)=>hint.MaximumSize=new Size(Math.Max(280,layout.ClientSize.Width-40),0);
  preview=new BufferedCameraPanel{Dock=System.Windows.Forms.DockStyle.Fill,BackColor=Color.FromArgb(36,32,42)}; preview.Paint+=Draw; preview.Resize+=(a,b)=>preview.Invalidate(); layout.Controls.Add(preview,0,1); layout.SetColumnSpan(preview,2);
  // The binding's own fit is used when set, otherwise the frame's default; only "cover" selects
  // the second item.
  fit=new ReadableComboBox{Dock=System.Windows.Forms.DockStyle.Fill,DropDownStyle=System.Windows.Forms.ComboBoxStyle.DropDownList}; fit.Items.AddRange(new object[]{"Вписать целиком","Заполнить форму"}); fit.SelectedIndex=((String.IsNullOrEmpty(binding.CameraFit)?frame.Fit:binding.CameraFit)=="cover"?1:0); fit.SelectedIndexChanged+=(a,b)=>preview.Invalidate();
  zoom=Slider(100,300,binding.CameraZoom); panX=Slider(-100,100,binding.CameraPanX); panY=Slider(-100,100,binding.CameraPanY);
  string[] names={"Размещение","Приблизить, %","Левее / правее","Выше / ниже"}; System.Windows.Forms.Control[] controls={fit,zoom,panX,panY}; for(int i=0;i<4;i++) { layout.Controls.Add(new System.Windows.Forms.Label{Text=names[i],Dock=System.Windows.Forms.DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,i+2); layout.Controls.Add(controls[i],1,i+2); }
  // Checked when the binding is enabled or its SceneItemId is negative.
  follow=new ReadableCheckBox{Text="Обновлять эту камеру после применения макета на сайте",Checked=binding.Enabled||binding.SceneItemId<0,Dock=System.Windows.Forms.DockStyle.Fill}; layout.Controls.Add(follow,0,6); layout.SetColumnSpan(follow,2);
  // Reset re-centres only zoom and pan and leaves the fit choice as it is; each slider's
  // ValueChanged handler repaints the preview.
  var actions=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,FlowDirection=System.Windows.Forms.FlowDirection.RightToLeft}; var apply=new ReadableButton{Text="Применить",Width=140,Height=36,DialogResult=System.Windows.Forms.DialogResult.OK,BackColor=Color.FromArgb(255,145,65),ForeColor=Color.Black}; var cancel=new ReadableButton{Text="Отмена",Width=110,Height=36,DialogResult=System.Windows.Forms.DialogResult.Cancel}; var reset=new ReadableButton{Text="По центру",Width=120,Height=36}; reset.Click+=(a,b)=>{zoom.Value=100;panX.Value=panY.Value=0;}; actions.Controls.Add(apply); actions.Controls.Add(cancel); actions.Controls.Add(reset); layout.Controls.Add(actions,0,7); layout.SetColumnSpan(actions,2);
  Controls.Add(layout); AcceptButton=apply; CancelButton=cancel;
 }
 /// <summary>
 /// Fit maps index 1 to "cover" and anything else to "contain", the strings Transform compares
 /// against.
 /// </summary>
 public bool Follow { get { return follow.Checked; } } public double Zoom { get { return zoom.Value; } } public double PanX { get { return panX.Value; } } public double PanY { get { return panY.Value; } } public string Fit { get { return fit.SelectedIndex==1?"cover":"contain"; } }
 /// <summary>
 /// The start value is clamped into range, and non-finite input becomes the minimum, because
 /// TrackBar throws on an out-of-range Value.
 /// </summary>
 System.Windows.Forms.TrackBar Slider(int min,int max,double value){ var s=new System.Windows.Forms.TrackBar{Dock=System.Windows.Forms.DockStyle.Fill,Minimum=min,Maximum=max,TickStyle=System.Windows.Forms.TickStyle.None,Value=(int)CameraGeometry.Clamp(value,min,max,min),SmallChange=1,LargeChange=10}; s.ValueChanged+=(a,b)=>preview.Invalidate(); return s; }
 void Draw(object sender,System.Windows.Forms.PaintEventArgs e) {
  // Inset is removed from both sides, so a 400-wide frame with inset 10 previews 380 wide.
  double width=frame.Width-frame.Inset*2, height=frame.Height-frame.Inset*2;
  if(width<1||height<1||zoom==null||panX==null||panY==null) return;
  var transform=CameraGeometry.Transform(data.Transform,width,height,Fit,Zoom,PanX,PanY);
  // Fits the frame into the panel with a 12-pixel margin on each side and centres it, so later
  // drawing is in frame units.
  float scale=(float)Math.Min((preview.Width-24)/width,(preview.Height-24)/height); var graphics=e.Graphics; graphics.SmoothingMode=SmoothingMode.AntiAlias; graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
  graphics.TranslateTransform((preview.Width-(float)width*scale)/2,(preview.Height-(float)height*scale)/2); graphics.ScaleTransform(scale,scale);
  // Fills the shape, draws the camera clipped to it, then strokes the outline. The image goes
  // through the same steps as in OBS: move to position, rotate, apply the signed scale, and draw
  // the visible area centred on the origin. Crop is converted from source units to still-image
  // pixels, so a 1920-wide source with a 640-wide image and cropLeft 300 reads from x=100. Restore
  // drops the clip, and a pen width of 2/scale keeps the outline two screen pixels wide.
  using(var clip=CameraGeometry.Shape(frame.Shape,(float)width,(float)height,frame.Radius)) { using(var fill=new System.Drawing.SolidBrush(Color.FromArgb(47,43,56))) graphics.FillPath(fill,clip); var state=graphics.Save(); graphics.SetClip(clip); double sourceWidth=JsonUtil.Double(data.Transform,"sourceWidth",0), sourceHeight=JsonUtil.Double(data.Transform,"sourceHeight",0), left=JsonUtil.Double(transform,"cropLeft",0), top=JsonUtil.Double(transform,"cropTop",0), right=JsonUtil.Double(transform,"cropRight",0), bottom=JsonUtil.Double(transform,"cropBottom",0), visibleWidth=sourceWidth-left-right, visibleHeight=sourceHeight-top-bottom; graphics.TranslateTransform((float)JsonUtil.Double(transform,"positionX",0),(float)JsonUtil.Double(transform,"positionY",0)); graphics.RotateTransform((float)JsonUtil.Double(transform,"rotation",0)); graphics.ScaleTransform((float)JsonUtil.Double(transform,"scaleX",0),(float)JsonUtil.Double(transform,"scaleY",0)); var rect=new RectangleF(-(float)visibleWidth/2,-(float)visibleHeight/2,(float)visibleWidth,(float)visibleHeight); var source=new RectangleF((float)(left*data.Image.Width/sourceWidth),(float)(top*data.Image.Height/sourceHeight),(float)(visibleWidth*data.Image.Width/sourceWidth),(float)(visibleHeight*data.Image.Height/sourceHeight)); graphics.DrawImage(data.Image,rect,source,GraphicsUnit.Pixel); graphics.Restore(state); using(var stroke=new Pen(Color.FromArgb(255,164,92),2/scale)) graphics.DrawPath(stroke,clip); }
 }
 /// <summary>
 /// The subclass exists because Panel.DoubleBuffered is protected; buffering stops flicker while
 /// sliders repaint.
 /// </summary>
 sealed class BufferedCameraPanel : System.Windows.Forms.Panel { public BufferedCameraPanel() { DoubleBuffered=true; } }
}
}
