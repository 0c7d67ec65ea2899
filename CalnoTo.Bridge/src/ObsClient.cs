using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CalnoTo.Bridge {
internal sealed partial class ObsClient : IDisposable {
 /// <summary>
 /// The socket field is null whenever there is no connection, and every send and receive reads it.
 /// The shared serializer's length cap is raised to 8*1024*1024 characters because screenshot
 /// replies carry a base64 PNG inside the JSON.
 /// </summary>
 ClientWebSocket socket; readonly JavaScriptSerializer json=new JavaScriptSerializer{ MaxJsonLength=8*1024*1024 };
 /// <summary>
 /// These cached values are filled by RefreshStatusAsync and the widget lookups, and Disconnect
 /// resets all four to empty strings. widgetScene is the scene found to hold widgetSource, and it
 /// is set as a side effect of FindWidgetSourceAsync.
 /// </summary>
 string widgetSource="", widgetScene="", currentScene="", obsVersion="";
 /// <summary>
 /// RefreshStreamStatusAsync replaces this whole dictionary rather than editing it, and GetStatus
 /// hands out a copy of it.
 /// </summary>
 Dictionary<string,object> streamStatus=new Dictionary<string,object>();
 readonly SemaphoreSlim avatarLock=new SemaphoreSlim(1,1);
 readonly SemaphoreSlim frameLayoutLock=new SemaphoreSlim(1,1);
 /// <summary>
 /// This lock lets only one RequestAsync exchange send and read from the socket at a time, so one
 /// caller can't consume another's response.
 /// </summary>
 readonly SemaphoreSlim requestLock=new SemaphoreSlim(1,1);
internal static bool AvatarOwnedUrl(string value,AppConfig config){
 Uri uri; return Uri.TryCreate(value,UriKind.Absolute,out uri) && uri.Scheme=="http" && uri.Host=="127.0.0.1" && uri.AbsolutePath=="/"+config.AvatarSecret+"/";
}
/// <summary>
/// Compares scheme, authority (host and port), path and query, and ignores the fragment. If either
/// string fails to parse as an absolute URI, the result is false.
/// </summary>
internal static bool SameWidgetUrl(string value,string expected){
 Uri a,b; if(!Uri.TryCreate(value,UriKind.Absolute,out a) || !Uri.TryCreate(expected,UriKind.Absolute,out b))return false;
 return a.Scheme==b.Scheme && a.Authority==b.Authority && a.AbsolutePath==b.AbsolutePath && a.Query==b.Query;
}
/// <summary>
/// Two requests decide ownership. First, the scene item must match both the saved id and the saved
/// source name. Second, the input behind it must be a browser source whose url passes
/// AvatarOwnedUrl. If several items match, the last one in the list is kept.
/// </summary>
async Task<bool> OwnAvatarAsync(AvatarPlacement placement,AppConfig config,CancellationToken token){
 var metadata=await RequestAsync("GetSceneItemList",new Dictionary<string,object>{{ "sceneName",placement.SceneName }},token).ConfigureAwait(false);
 object[] items=JsonUtil.Array(metadata,"sceneItems"); Dictionary<string,object> found=null;
 foreach(object value in items){ var item=value as Dictionary<string,object>; if(JsonUtil.Long(item,"sceneItemId",-1)==placement.ItemId && JsonUtil.String(item,"sourceName","")==placement.SourceName) found=item; }
 // Because && binds tighter than ||, the uuid is compared only when the placement has a non-empty
 // SourceUuid.
 if(found==null || placement.SourceUuid.Length>0 && JsonUtil.String(found,"sourceUuid","")!=placement.SourceUuid) return false;
 var settings=await RequestAsync("GetInputSettings",new Dictionary<string,object>{{ "inputName",placement.SourceName }},token).ConfigureAwait(false);
 return JsonUtil.String(settings,"inputKind","")=="browser_source" && AvatarOwnedUrl(JsonUtil.String(JsonUtil.Dictionary(settings,"inputSettings"),"url",""),config);
}
/// <summary>
/// Builds the sceneName/sceneItemId pair that scene-item requests share. Callers then add the field
/// they want to set.
/// </summary>
static Dictionary<string,object> ItemData(string scene,int id){ return new Dictionary<string,object>{{ "sceneName",scene },{ "sceneItemId",id }}; }
/// <summary>
/// Items are filtered by source name, and also by id when SceneItemId is 0 or more; a negative id
/// accepts any item of that source. Exactly one match must remain. With cameraOnly set, groups and
/// nested scenes are refused as well.
/// </summary>
async Task<Dictionary<string,object>> CameraItemAsync(FrameBinding binding,CancellationToken token,bool cameraOnly=true){
 var data=await RequestAsync("GetSceneItemList",new Dictionary<string,object>{{ "sceneName",binding.SceneName }},token).ConfigureAwait(false);
 var matches=new List<Dictionary<string,object>>();
 foreach(object value in JsonUtil.Array(data,"sceneItems")){
  var item=value as Dictionary<string,object>;
  if(JsonUtil.String(item,"sourceName","")!=binding.SourceName)continue;
  if(binding.SceneItemId>=0 && JsonUtil.Long(item,"sceneItemId",0)!=binding.SceneItemId)continue;
  matches.Add(item);
 }
 // No match means the camera was removed or moved. Two or more matches means copies exist and the
 // user must pick a specific numbered item. Both cases throw instead of guessing.
 if(matches.Count!=1)throw new InvalidOperationException(matches.Count>1?"В сцене несколько копий камеры. Обновите список и выберите конкретный элемент с номером.":"Камера удалена или перенесена. Обновите список и выберите источник заново.");
 if(cameraOnly && (JsonUtil.Bool(matches[0],"isGroup",false)
  || JsonUtil.String(matches[0],"sourceType","")=="OBS_SOURCE_TYPE_SCENE"))
  throw new InvalidOperationException("Для маски выберите сам источник камеры в обычной сцене. Вложенные сцены и группы пока настраиваются вручную.");
 return matches[0];
}
/// <summary>
/// Builds a fingerprint such as "sourceWidth=1920|sourceHeight=1080|…" in a fixed key order. A
/// missing key gives "key=". Two transforms yield equal strings only when every listed field
/// renders the same through JsonUtil.String.
/// </summary>
static string TransformIdentity(Dictionary<string,object> value){
 var parts=new List<string>();
 foreach(string key in new [] { "sourceWidth","sourceHeight","cropLeft","cropRight","cropTop","cropBottom","positionX","positionY","scaleX","scaleY","rotation","alignment","boundsType","boundsWidth","boundsHeight","boundsAlignment" })
  parts.Add(key+"="+JsonUtil.String(value,key,""));
 return string.Join("|",parts);
}
/// <summary>
/// Serializes the eight geometry fields as one JSON array in a fixed order, so equal frames give
/// equal strings that can be compared or stored.
/// </summary>
internal static string FrameIdentity(FrameDescriptor frame){
 return new JavaScriptSerializer().Serialize(new object[] { frame.Shape,frame.Fit,frame.Width,frame.Height,frame.X,frame.Y,frame.Radius,frame.Inset });
}
/// <summary>
/// Returns true while the saved original item still exists in its scene with the same id and source
/// name. The uuid is also checked, but only when one was saved.
/// </summary>
async Task<bool> SameOriginalAsync(CameraPlacement saved,CancellationToken token){
 var list=await RequestAsync("GetSceneItemList",new Dictionary<string,object>{{ "sceneName",saved.SceneName }},token).ConfigureAwait(false);
 foreach(object value in JsonUtil.Array(list,"sceneItems")){
  var item=value as Dictionary<string,object>;
  if(JsonUtil.Long(item,"sceneItemId",0)==saved.OriginalItemId && JsonUtil.String(item,"sourceName","")==saved.SourceName
   && (string.IsNullOrEmpty(saved.SourceUuid) || JsonUtil.String(item,"sourceUuid","")==saved.SourceUuid))return true;
 }
 return false;
}
async Task SetEnabledAsync(string scene,int id,bool enabled,CancellationToken token){
 var data=ItemData(scene,id);data["sceneItemEnabled"]=enabled;
 await RequestAsync("SetSceneItemEnabled",data,token).ConfigureAwait(false);
}
async Task SetTransformAsync(string scene,int id,Dictionary<string,object> transform,CancellationToken token){
 var data=ItemData(scene,id);data["sceneItemTransform"]=transform;
 await RequestAsync("SetSceneItemTransform",data,token).ConfigureAwait(false);
}
/// <summary>
/// Returns the active scene collection name, or an empty string when the reply lacks it.
/// </summary>
async Task<string> CollectionAsync(CancellationToken token){
 var data=await RequestAsync("GetSceneCollectionList",null,token).ConfigureAwait(false);
 return JsonUtil.String(data,"currentSceneCollectionName","");
}
/// <summary>
/// First validates the camera item through CameraItemAsync, which throws on a missing or ambiguous
/// item. It then takes that item's transform and fingerprint and asks OBS for a PNG screenshot of
/// the source at width 960.
/// </summary>
public async Task<CameraPreviewData> GetCameraPreviewAsync(FrameBinding binding,CancellationToken token){
 var item=await CameraItemAsync(binding,token).ConfigureAwait(false);
 var transform=JsonUtil.Dictionary(item,"sceneItemTransform");
 var data=await RequestAsync("GetSourceScreenshot",new Dictionary<string,object>{{ "sourceName",binding.SourceName },{ "imageFormat","png" },{ "imageWidth",960 }},token).ConfigureAwait(false);
 string encoded=JsonUtil.String(data,"imageData","");
 string prefix="data:image/png;base64,";
 // OBS returns the image as a data URI. The fixed PNG prefix must be present, and it is stripped
 // before base64 decoding.
 if(!encoded.StartsWith(prefix,StringComparison.Ordinal))throw new InvalidOperationException("OBS не вернул кадр камеры.");
 // An Image loaded from a stream needs that stream for its lifetime. Copying it into a new Bitmap
 // lets both the stream and the Image be disposed here. The caller owns the returned Bitmap.
 using(var source=new MemoryStream(Convert.FromBase64String(encoded.Substring(prefix.Length))))using(Image image=Image.FromStream(source))
  return new CameraPreviewData{ Image=new Bitmap(image),Transform=transform,Identity=TransformIdentity(transform) };
}
/// <summary>
/// Control characters become spaces, the result is trimmed, an empty name becomes "Камера", and
/// anything longer than 48 characters is cut. If the base name is taken, " (2)", " (3)" and so on
/// are tried in turn. Matching follows the comparer of the set the caller passes in.
/// </summary>
internal static string CameraHelperName(string source,ISet<string> taken){
 string name=Regex.Replace(source ?? "","[\\x00-\\x1f]"," ").Trim();
 if(name.Length==0)name="Камера";
 if(name.Length>48)name=name.Substring(0,48);
 string baseName="ФИ · Камера — "+name; string candidate=baseName; int number=2;
 while(taken.Contains(candidate))candidate=baseName+" ("+number++ +")";
 return candidate;
}
/// <summary>
/// Gathers every scene name into a case-insensitive set, renames the helper scene to the first free
/// name, then stores that name and saves the config. Failure is not fatal: the camera keeps working
/// under its old scene name and the error is logged.
/// </summary>
async Task RenameCameraHelperAsync(CameraPlacement saved,AppConfig config,CancellationToken token){
 string name="";
 try{
  var taken=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  var scenes=await RequestAsync("GetSceneList",null,token).ConfigureAwait(false);
  foreach(object value in JsonUtil.Array(scenes,"scenes"))taken.Add(JsonUtil.String(value as Dictionary<string,object>,"sceneName",""));
  name=CameraHelperName(saved.SourceName,taken);
  await RequestAsync("SetSceneName",new Dictionary<string,object>{{ "sceneName",saved.HelperScene },{ "newSceneName",name }},token).ConfigureAwait(false);
  saved.HelperScene=name;ConfigStore.Save(config);
 }
 catch(Exception ex){
  // The rename may have taken effect even though an error surfaced. If the helper item in the
  // placement's scene already shows the new name, that name is recorded instead of logging. Errors
  // from this check are swallowed so that the original error is the one logged.
  try{
   var list=await RequestAsync("GetSceneItemList",new Dictionary<string,object>{{ "sceneName",saved.SceneName }},token).ConfigureAwait(false);
   foreach(object value in JsonUtil.Array(list,"sceneItems")){
    var item=value as Dictionary<string,object>;
    if(JsonUtil.Long(item,"sceneItemId",-1)==saved.HelperItemId && JsonUtil.String(item,"sourceName","")==name){ saved.HelperScene=name;ConfigStore.Save(config);return; }
   }
  }catch{}
  Log.Write("Камера работает, но её сцену не удалось переименовать: "+ex.Message);
 }
}
/// <summary>
/// Every scene other than the helper is scanned for items whose source is the helper scene. A
/// reference anywhere except the saved item in the placement's own scene throws, and the helper is
/// kept. If no scene has the helper's exact name, nothing is removed and no error is raised.
/// </summary>
async Task RemoveCameraHelperAsync(CameraPlacement saved,CancellationToken token){
 var scenes=await RequestAsync("GetSceneList",null,token).ConfigureAwait(false);
 bool exists=false;
 foreach(object scene in JsonUtil.Array(scenes,"scenes")){
  string sceneName=JsonUtil.String(scene as Dictionary<string,object>,"sceneName","");
  if(sceneName==saved.HelperScene){exists=true;continue;}
  var list=await RequestAsync("GetSceneItemList",new Dictionary<string,object>{{ "sceneName",sceneName }},token).ConfigureAwait(false);
  foreach(object value in JsonUtil.Array(list,"sceneItems")){
   var item=value as Dictionary<string,object>;
   if(JsonUtil.String(item,"sourceName","")!=saved.HelperScene)continue;
   // While the placement is neither committed nor retired and its helper item id is still unknown
   // (negative), the first matching item in its own scene is adopted as that id.
   if(sceneName==saved.SceneName && !saved.Committed && !saved.Retired && saved.HelperItemId<0)saved.HelperItemId=(int)JsonUtil.Long(item,"sceneItemId",0);
   if(sceneName!=saved.SceneName || JsonUtil.Long(item,"sceneItemId",0)!=saved.HelperItemId)
    throw new InvalidOperationException("Служебная камера используется в другой сцене. Она сохранена, чтобы не повредить ручные изменения.");
  }
 }
 if(exists)await RequestAsync("RemoveScene",new Dictionary<string,object>{{ "sceneName",saved.HelperScene }},token).ConfigureAwait(false);
}
 public bool IsConnected{ get{ return socket!=null && socket.State==WebSocketState.Open; } }
 /// <summary>
 /// The WebSocket 5 handshake runs in order. Any old connection is dropped, the socket is opened,
 /// and Hello (op 0) is expected. Identify (op 1) is then sent with rpcVersion 1 and no event
 /// subscriptions. Identified (op 2) must follow, and only then are the status fields loaded.
 /// </summary>
 public async Task<ObsStatus> ConnectAsync(string endpoint,string password,CancellationToken cancellationToken){
  Disconnect();
  var client=new ClientWebSocket();client.Options.KeepAliveInterval=TimeSpan.FromSeconds(15);
  bool connected=false;
  try{
   await client.ConnectAsync(new Uri(endpoint),cancellationToken).ConfigureAwait(false);
   // The field is set before the Hello is read, because ReceiveObjectAsync and SendObjectAsync
   // read the socket field rather than the local variable.
   connected=true;socket=client;
   var hello=await ReceiveObjectAsync(cancellationToken).ConfigureAwait(false);
   if(JsonUtil.Long(hello,"op",-1)!=0)throw new InvalidOperationException("OBS не прислал приветствие WebSocket 5");
   var helloData=JsonUtil.Dictionary(hello,"d");
   var identify=new Dictionary<string,object>{{ "rpcVersion",1 },{ "eventSubscriptions",0 }};
   var auth=JsonUtil.Dictionary(helloData,"authentication");
   // Hello contains an authentication object only when OBS requires a password. The salt and
   // challenge then feed ComputeAuthentication.
   if(auth.Count>0){
    if(string.IsNullOrEmpty(password))throw new InvalidOperationException("OBS требует пароль WebSocket. Скопируйте его из настроек сервера WebSocket в OBS");
    identify["authentication"]=ComputeAuthentication(password,JsonUtil.String(auth,"salt",""),JsonUtil.String(auth,"challenge",""));
   }
   await SendObjectAsync(new Dictionary<string,object>{{ "op",1 },{ "d",identify }},cancellationToken).ConfigureAwait(false);
   var identified=await ReceiveObjectAsync(cancellationToken).ConfigureAwait(false);
   if(JsonUtil.Long(identified,"op",-1)!=2)throw new InvalidOperationException("OBS отклонил подключение. Проверьте пароль WebSocket");
   await RefreshStatusAsync(cancellationToken).ConfigureAwait(false);
   Log.Write("OBS подключён: "+obsVersion+", сцена «"+currentScene+"»");
   return GetStatus();
  }
  catch(OperationCanceledException){ Disconnect();client.Dispose();throw; }
  catch(Exception ex){
   Disconnect();client.Dispose();
   // Once the socket has opened, errors such as a rejected password propagate unchanged. Only
   // failures to reach the server are wrapped in the hint about the WebSocket server settings and
   // port 4455.
   if(connected)throw;
   throw new InvalidOperationException("Bridge не нашёл сервер OBS по адресу "+endpoint+". В OBS откройте Сервис → Настройки сервера WebSocket, включите сервер и проверьте порт 4455.",ex);
  }
 }
 /// <summary>
 /// Requests run in sequence on the shared lock. Version and program scene each fall back to an
 /// alternate field name when the first is absent. The widget search also updates widgetScene.
 /// </summary>
 public async Task<ObsStatus> RefreshStatusAsync(CancellationToken cancellationToken){
  EnsureConnected();
  var version=await RequestAsync("GetVersion",null,cancellationToken).ConfigureAwait(false);
  obsVersion=JsonUtil.String(version,"obsVersion",JsonUtil.String(version,"obsWebSocketVersion",""));
  var scene=await RequestAsync("GetCurrentProgramScene",null,cancellationToken).ConfigureAwait(false);
  currentScene=JsonUtil.String(scene,"currentProgramSceneName",JsonUtil.String(scene,"sceneName",""));
  widgetSource=await FindWidgetSourceAsync(cancellationToken).ConfigureAwait(false);
  await RefreshStreamStatusAsync(cancellationToken).ConfigureAwait(false);
  return GetStatus();
 }
 /// <summary>
 /// Returns an empty ObsStatus while disconnected. Otherwise the stream dictionary is copied, so
 /// callers cannot alter the cached one.
 /// </summary>
 public ObsStatus GetStatus(){
  if(!IsConnected)return new ObsStatus();
  return new ObsStatus{ State="connected",Version=obsVersion,CurrentScene=currentScene,WidgetSource=widgetSource,Stream=new Dictionary<string,object>(streamStatus),
   Message=string.IsNullOrEmpty(widgetSource)?"OBS подключён, Browser Source пока не найден":"OBS и Browser Source подключены" };
 }
 /// <summary>
 /// Sends one GetSceneItemList per scene. Scene and item names matching "FI Camera " followed by 32
 /// lowercase hex digits are left out. Each scene gets a sorted, deduplicated name list plus
 /// per-item choices carrying their ids.
 /// </summary>
 public async Task<ObsSceneInventory> GetInventoryAsync(CancellationToken cancellationToken){
  EnsureConnected();
  var data=await RequestAsync("GetSceneList",null,cancellationToken).ConfigureAwait(false);
  var inventory=new ObsSceneInventory();
  foreach(object value in JsonUtil.Array(data,"scenes")){
   string scene=JsonUtil.String(value as Dictionary<string,object>,"sceneName","");
   if(string.IsNullOrEmpty(scene) || Regex.IsMatch(scene,"^FI Camera [a-f0-9]{32}$"))continue;
   inventory.Scenes.Add(scene);
   var list=await RequestAsync("GetSceneItemList",new Dictionary<string,object>{{ "sceneName",scene }},cancellationToken).ConfigureAwait(false);
   var names=new List<string>();var choices=new List<ObsSourceChoice>();
   foreach(object entry in JsonUtil.Array(list,"sceneItems")){
    var item=entry as Dictionary<string,object>;
    string name=JsonUtil.String(item,"sourceName","");
    if(Regex.IsMatch(name,"^FI Camera [a-f0-9]{32}$"))continue;
    if(!string.IsNullOrEmpty(name))choices.Add(new ObsSourceChoice{ Name=name,Id=(int)JsonUtil.Long(item,"sceneItemId",0) });
    if(!string.IsNullOrEmpty(name) && !names.Contains(name))names.Add(name);
   }
   names.Sort(StringComparer.CurrentCultureIgnoreCase);
   inventory.SourcesByScene[scene]=names;
   // A choice is flagged Duplicate when its name appears more than once in the same scene. For
   // example, two "Webcam" items are both flagged, so they can be told apart by id.
   foreach(ObsSourceChoice choice in choices)choice.Duplicate=choices.FindAll(delegate(ObsSourceChoice x){ return x.Name==choice.Name; }).Count>1;
   choices.Sort(delegate(ObsSourceChoice a,ObsSourceChoice b){ return StringComparer.CurrentCultureIgnoreCase.Compare(a.ToString(),b.ToString()); });
   inventory.ItemsByScene[scene]=choices;
  }
  inventory.Scenes.Sort(StringComparer.CurrentCultureIgnoreCase);
  return inventory;
 }
 public async Task<ObsStatus> RefreshStreamStatusAsync(CancellationToken token){
  var data=await RequestAsync("GetStreamStatus",null,token).ConfigureAwait(false);
  // The duration is clamped at zero, and any missing field falls back to false or 0.
  streamStatus=new Dictionary<string,object>{{ "active",JsonUtil.Bool(data,"outputActive",false) },{ "reconnecting",JsonUtil.Bool(data,"outputReconnecting",false) },{ "durationMs",Math.Max(0d,JsonUtil.Double(data,"outputDuration",0d)) }};
  return GetStatus();
 }
 public async Task<string> RefreshWidgetAsync(CancellationToken cancellationToken){
  await EnsureWidgetSourceAsync(cancellationToken).ConfigureAwait(false);
  // Presses the browser source's "refreshnocache" property button, which reloads the page inside
  // OBS.
  await RequestAsync("PressInputPropertiesButton",new Dictionary<string,object>{{ "inputName",widgetSource },{ "propertyName","refreshnocache" }},cancellationToken).ConfigureAwait(false);
  return "Основной Browser Source перезапущен в OBS";
 }
 public async Task<string> SetWidgetVisibilityAsync(string mode,CancellationToken cancellationToken){
  await EnsureWidgetSourceAsync(cancellationToken).ConfigureAwait(false);
  string scene=widgetScene;
  // The cached widgetScene is used first. Otherwise every scene is searched, and the result is
  // cached on the next line.
  if(string.IsNullOrEmpty(scene))scene=await FindSceneContainingSourceAsync(widgetSource,cancellationToken).ConfigureAwait(false);
  if(string.IsNullOrEmpty(scene))throw new InvalidOperationException("Основной Browser Source найден, но не добавлен ни в одну сцену OBS");
  widgetScene=scene;
  // A searchOffset of 0 selects the first item of this source in the scene.
  int id=await GetSceneItemIdAsync(scene,widgetSource,cancellationToken).ConfigureAwait(false);
  var state=await RequestAsync("GetSceneItemEnabled",new Dictionary<string,object>{{ "sceneName",scene },{ "sceneItemId",id }},cancellationToken).ConfigureAwait(false);
  bool visible=JsonUtil.Bool(state,"sceneItemEnabled",false);
  // "show" always shows and "toggle" inverts the current state; any other mode hides. For example,
  // "toggle" on a visible item gives show=false, so it is hidden.
  bool show=mode=="show" || mode=="toggle" && !visible;
  await RequestAsync("SetSceneItemEnabled",new Dictionary<string,object>{{ "sceneName",scene },{ "sceneItemId",id },{ "sceneItemEnabled",show }},cancellationToken).ConfigureAwait(false);
  return show?"Browser Source показан":"Browser Source скрыт";
 }
 public async Task<string> ApplyFrameLayoutAsync(IEnumerable<FrameDescriptor> frames,AppConfig config,CancellationToken cancellationToken){
  return await ApplyFrameLayoutAsync(frames,config,true,cancellationToken).ConfigureAwait(false);
 }
 async Task EnsureWidgetSourceAsync(CancellationToken cancellationToken){
  EnsureConnected();
  if(string.IsNullOrEmpty(widgetSource))widgetSource=await FindWidgetSourceAsync(cancellationToken).ConfigureAwait(false);
  if(string.IsNullOrEmpty(widgetSource))throw new InvalidOperationException("Основной Browser Source не найден в OBS");
 }
 /// <summary>
 /// Returns the first browser_source input whose url contains the fixed widget host or
 /// "/overlay?streamer=", compared case-insensitively. OBS's input order decides the winner when
 /// several match. When none matches, widgetScene is cleared and an empty string is returned.
 /// </summary>
 async Task<string> FindWidgetSourceAsync(CancellationToken cancellationToken){
  var data=await RequestAsync("GetInputList",new Dictionary<string,object>{{ "inputKind","browser_source" }},cancellationToken).ConfigureAwait(false);
  foreach(object value in JsonUtil.Array(data,"inputs")){
   string name=JsonUtil.String(value as Dictionary<string,object>,"inputName","");
   if(string.IsNullOrEmpty(name))continue;
   var settings=await RequestAsync("GetInputSettings",new Dictionary<string,object>{{ "inputName",name }},cancellationToken).ConfigureAwait(false);
   string url=JsonUtil.String(JsonUtil.Dictionary(settings,"inputSettings"),"url","");
   if(url.IndexOf("widget.calnoto.example",StringComparison.OrdinalIgnoreCase)<0 && url.IndexOf("/overlay?streamer=",StringComparison.OrdinalIgnoreCase)<0)continue;
   widgetScene=await FindSceneContainingSourceAsync(name,cancellationToken).ConfigureAwait(false);
   return name;
  }
  widgetScene="";
  return "";
 }
 /// <summary>
 /// Returns the first scene, in OBS's order, that holds an item with exactly this source name, or
 /// an empty string. This costs one request per scene.
 /// </summary>
 async Task<string> FindSceneContainingSourceAsync(string sourceName,CancellationToken cancellationToken){
  var data=await RequestAsync("GetSceneList",null,cancellationToken).ConfigureAwait(false);
  foreach(object value in JsonUtil.Array(data,"scenes")){
   string scene=JsonUtil.String(value as Dictionary<string,object>,"sceneName","");
   if(string.IsNullOrEmpty(scene))continue;
   var list=await RequestAsync("GetSceneItemList",new Dictionary<string,object>{{ "sceneName",scene }},cancellationToken).ConfigureAwait(false);
   foreach(object entry in JsonUtil.Array(list,"sceneItems"))
    if(string.Equals(JsonUtil.String(entry as Dictionary<string,object>,"sourceName",""),sourceName,StringComparison.Ordinal))return scene;
  }
  return "";
 }
 async Task<int> GetSceneItemIdAsync(string sceneName,string sourceName,CancellationToken cancellationToken){
  var data=await RequestAsync("GetSceneItemId",new Dictionary<string,object>{{ "sceneName",sceneName },{ "sourceName",sourceName },{ "searchOffset",0 }},cancellationToken).ConfigureAwait(false);
  // Convert.ToInt32 throws if the returned id does not fit in an int.
  return Convert.ToInt32(JsonUtil.Long(data,"sceneItemId",0));
 }
 /// <summary>
 /// The whole JSON is sent as one final text frame. There is no lock here; callers are
 /// RequestAsync, under requestLock, and the handshake in ConnectAsync.
 /// </summary>
 async Task SendObjectAsync(object value,CancellationToken cancellationToken){
  byte[] bytes=Encoding.UTF8.GetBytes(json.Serialize(value));
  await socket.SendAsync(new ArraySegment<byte>(bytes),WebSocketMessageType.Text,true,cancellationToken).ConfigureAwait(false);
 }
 /// <summary>
 /// One request at a time: sends Request (op 6) with a fresh id and reads until the RequestResponse
 /// (op 7) with that id. A failed request throws with OBS's comment.
 /// </summary>
 async Task<Dictionary<string,object>> RequestAsync(string requestType,Dictionary<string,object> requestData,CancellationToken cancellationToken){
  // Waiting for the lock honours cancellation, and the finally block releases it even when the
  // request throws.
  await requestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
  try{
   EnsureConnected();
   // Format "N" gives 32 hex digits with no dashes. A fresh id lets the loop below recognise its
   // own response.
   string id=Guid.NewGuid().ToString("N");
   var request=new Dictionary<string,object>{{ "requestType",requestType },{ "requestId",id }};
   if(requestData!=null)request["requestData"]=requestData;
   await SendObjectAsync(new Dictionary<string,object>{{ "op",6 },{ "d",request }},cancellationToken).ConfigureAwait(false);
   while(true){
    var message=await ReceiveObjectAsync(cancellationToken).ConfigureAwait(false);
    if(message.Count==0)throw new InvalidOperationException("OBS закрыл соединение");
    var data=JsonUtil.Dictionary(message,"d");
    // Events, and responses left over from an earlier cancelled request, carry another op or id,
    // so they are skipped and reading continues.
    if(JsonUtil.Long(message,"op",-1)!=7 || JsonUtil.String(data,"requestId","")!=id)continue;
    var status=JsonUtil.Dictionary(data,"requestStatus");
    // OBS's own comment is preferred. Without one, the message names the request type and its
    // status code.
    if(!JsonUtil.Bool(status,"result",false))throw new InvalidOperationException(JsonUtil.String(status,"comment","OBS не выполнил запрос "+requestType+" (код "+JsonUtil.Long(status,"code",0)+")"));
    return JsonUtil.Dictionary(data,"responseData");
   }
  }finally{ requestLock.Release(); }
 }
 /// <summary>
 /// Reads one whole text message, across frames. A close from OBS gives an empty dictionary.
 /// </summary>
 async Task<Dictionary<string,object>> ReceiveObjectAsync(CancellationToken cancellationToken){
  // Fragments are read in 16 KiB pieces and appended until EndOfMessage, so a message of any size
  // is reassembled before parsing.
  var buffer=new byte[16384];
  using(var message=new MemoryStream()){
   WebSocketReceiveResult result;
   do{
    result=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),cancellationToken).ConfigureAwait(false);
    // RequestAsync treats this empty result as a closed connection. In ConnectAsync it fails the
    // op check, because op then reads as -1.
    if(result.MessageType==WebSocketMessageType.Close)return new Dictionary<string,object>();
    message.Write(buffer,0,result.Count);
   }while(!result.EndOfMessage);
   return json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(message.ToArray())) ?? new Dictionary<string,object>();
  }
 }
 /// <summary>
 /// secret = base64(SHA-256(password + salt)), and the response is base64(SHA-256(secret +
 /// challenge)), both over UTF-8 bytes. One hasher instance computes both hashes.
 /// </summary>
 public static string ComputeAuthentication(string password,string salt,string challenge){
  using(SHA256 sha=SHA256.Create()){
   string secret=Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password+salt)));
   return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(secret+challenge)));
  }
 }
 void EnsureConnected(){ if(!IsConnected)throw new InvalidOperationException("Сначала подключите OBS"); }
 /// <summary>
 /// The field is cleared before aborting, so IsConnected turns false at once. Abort errors are
 /// swallowed. streamStatus is left as it is, but GetStatus hides it while disconnected.
 /// </summary>
 public void Disconnect(){ var old=socket;socket=null;widgetSource=widgetScene=currentScene=obsVersion="";
  if(old!=null){try{old.Abort();}catch{} old.Dispose();} }
 public void Dispose(){ Disconnect();requestLock.Dispose(); }
}
}
