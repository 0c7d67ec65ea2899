using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoTo.Bridge {
internal sealed partial class ObsClient {
 /// <summary>
 /// Places the frames' sources in OBS, scaled from the studio canvas to the OBS canvas. Frames hidden
 /// in the overlay are skipped; with onlyAllowed (the automatic path) so are frames whose binding is
 /// not enabled. Fails only when nothing could be placed; otherwise the message lists what failed.
 /// </summary>
 public async Task<string> ApplyFrameLayoutAsync(IEnumerable<FrameDescriptor> frames,AppConfig config,bool onlyAllowed,CancellationToken cancellationToken){
  EnsureConnected();
  await frameLayoutLock.WaitAsync(cancellationToken).ConfigureAwait(false);
  try{
   var video=await RequestAsync("GetVideoSettings",null,cancellationToken).ConfigureAwait(false);
   double canvasWidth=JsonUtil.Double(video,"baseWidth",1920),canvasHeight=JsonUtil.Double(video,"baseHeight",1080);
   string collection=await CollectionAsync(cancellationToken).ConfigureAwait(false);
   int placed=0; var problems=new List<string>();
   foreach(FrameDescriptor frame in frames){
    if(!frame.VisibleInOverlay)continue;
    FrameBinding binding=config.FindBinding(frame.ActivityId,frame.Id);
    if(binding==null || onlyAllowed && !binding.Enabled)continue;
    if(string.IsNullOrWhiteSpace(binding.SceneName) || string.IsNullOrWhiteSpace(binding.SourceName)){ problems.Add("«"+frame.Title+"»: выберите сцену и источник"); continue; }
    double scaleX=canvasWidth/Math.Max(1,frame.CanvasWidth),scaleY=canvasHeight/Math.Max(1,frame.CanvasHeight);
    try{
     if(frame.Camera)await PlaceCameraAsync(frame,binding,config,collection,scaleX,scaleY,canvasWidth,canvasHeight,cancellationToken).ConfigureAwait(false);
     else await PlaceSourceAsync(frame,binding,config,collection,scaleX,scaleY,cancellationToken).ConfigureAwait(false);
     placed++;
    }
    catch(OperationCanceledException){ throw; }
    catch(Exception ex){ problems.Add("«"+frame.Title+"»: "+ex.Message); }
   }
   if(placed==0 && problems.Count>0)throw new InvalidOperationException(string.Join("\n",problems));
   if(placed==0)return onlyAllowed?"Нет рамок, для которых разрешено авторазмещение":"Рамка скрыта в Студии, Bridge её не размещает";
   return "Рамки размещены в OBS: "+placed+(problems.Count>0?"\nНе размещены:\n"+string.Join("\n",problems):"");
  }
  finally{ frameLayoutLock.Release(); }
 }
 /// <summary>
 /// Moves a plain source into the frame's rectangle. Its transform before the first move is kept
 /// for RestoreFrameLayoutAsync.
 /// </summary>
 async Task PlaceSourceAsync(FrameDescriptor frame,FrameBinding binding,AppConfig config,string collection,double scaleX,double scaleY,CancellationToken token){
  var item=await CameraItemAsync(binding,token,false).ConfigureAwait(false);
  int id=(int)JsonUtil.Long(item,"sceneItemId",0);
  var saved=config.FindSavedTransform(binding.SceneName,id,collection);
  if(saved==null){
   saved=new SavedTransform{ SceneName=binding.SceneName,SceneItemId=id,Collection=collection,SourceName=binding.SourceName,SourceUuid=JsonUtil.String(item,"sourceUuid",""),TransformJson=json.Serialize(JsonUtil.Dictionary(item,"sceneItemTransform")) };
   config.SavedTransforms.Add(saved);ConfigStore.Save(config);
  }
  await SetTransformAsync(binding.SceneName,id,new Dictionary<string,object>{{ "positionX",frame.X*scaleX },{ "positionY",frame.Y*scaleY },{ "alignment",5 },{ "rotation",0 },{ "boundsType","OBS_BOUNDS_SCALE_INNER" },{ "boundsAlignment",0 },{ "boundsWidth",Math.Max(1,frame.Width*scaleX) },{ "boundsHeight",Math.Max(1,frame.Height*scaleY) }},token).ConfigureAwait(false);
  saved.AppliedIdentity=FrameIdentity(frame);ConfigStore.Save(config);
 }
 /// <summary>
 /// Puts the camera into a helper scene with the binding's fit, zoom and pan and the frame's mask,
 /// places that scene at the frame in the user's scene and hides the original item. Every step is
 /// recorded before the next one, so a crash leaves a record that RecoverCameraTransactionsAsync can
 /// roll back; a failure here rolls back at once.
 /// </summary>
 async Task PlaceCameraAsync(FrameDescriptor frame,FrameBinding binding,AppConfig config,string collection,double scaleX,double scaleY,double canvasWidth,double canvasHeight,CancellationToken token){
  foreach(CameraPlacement old in config.CameraPlacements.FindAll(p=>p.ActivityId==frame.ActivityId && p.FrameId==frame.Id && p.Collection==collection))
   await RemovePlacementAsync(old,config,old.OriginalEnabled,token).ConfigureAwait(false);
  var item=await CameraItemAsync(binding,token).ConfigureAwait(false);
  int id=(int)JsonUtil.Long(item,"sceneItemId",0);
  var original=JsonUtil.Dictionary(item,"sceneItemTransform");
  bool enabled=JsonUtil.Bool(item,"sceneItemEnabled",true);
  // The inset is taken from both sides, as in CameraPreviewForm.
  double width=Math.Max(1,Math.Round((frame.Width-frame.Inset*2)*scaleX)),height=Math.Max(1,Math.Round((frame.Height-frame.Inset*2)*scaleY));
  var placement=new CameraPlacement{ Collection=collection,SceneName=binding.SceneName,SourceName=binding.SourceName,SourceUuid=JsonUtil.String(item,"sourceUuid",""),OriginalItemId=id,ActivityId=frame.ActivityId,FrameId=frame.Id,
   OriginalTransform=json.Serialize(original),OriginalEnabled=enabled,PreviousEnabled=enabled,HelperScene="FI Camera "+Guid.NewGuid().ToString("N") };
  config.CameraPlacements.Add(placement);ConfigStore.Save(config);
  try{
   await RequestAsync("CreateScene",new Dictionary<string,object>{{ "sceneName",placement.HelperScene }},token).ConfigureAwait(false);
   var child=await RequestAsync("CreateSceneItem",new Dictionary<string,object>{{ "sceneName",placement.HelperScene },{ "sourceName",binding.SourceName }},token).ConfigureAwait(false);
   placement.ChildItemId=(int)JsonUtil.Long(child,"sceneItemId",-1);ConfigStore.Save(config);
   string fit=string.IsNullOrEmpty(binding.CameraFit)?frame.Fit:binding.CameraFit;
   await SetTransformAsync(placement.HelperScene,placement.ChildItemId,CameraGeometry.Transform(original,width,height,fit,binding.CameraZoom,binding.CameraPanX,binding.CameraPanY),token).ConfigureAwait(false);
   string mask=CameraGeometry.SaveMask(frame.Shape,(int)width,(int)height,frame.Radius);
   await RequestAsync("CreateSourceFilter",new Dictionary<string,object>{{ "sourceName",placement.HelperScene },{ "filterName","ФИ · маска" },{ "filterKind","mask_filter_v2" },{ "filterSettings",new Dictionary<string,object>{{ "type","mask_alpha_filter.effect" },{ "image_path",mask }} }},token).ConfigureAwait(false);
   var helper=await RequestAsync("CreateSceneItem",new Dictionary<string,object>{{ "sceneName",binding.SceneName },{ "sourceName",placement.HelperScene }},token).ConfigureAwait(false);
   placement.HelperItemId=(int)JsonUtil.Long(helper,"sceneItemId",-1);ConfigStore.Save(config);
   // The helper scene is canvas-sized with the camera in its top-left corner; the crop leaves the
   // frame's area.
   await SetTransformAsync(binding.SceneName,placement.HelperItemId,new Dictionary<string,object>{{ "positionX",(frame.X+frame.Inset)*scaleX },{ "positionY",(frame.Y+frame.Inset)*scaleY },{ "alignment",5 },{ "rotation",0 },{ "scaleX",1 },{ "scaleY",1 },{ "boundsType","OBS_BOUNDS_NONE" },{ "cropLeft",0 },{ "cropTop",0 },{ "cropRight",Math.Max(0,canvasWidth-width) },{ "cropBottom",Math.Max(0,canvasHeight-height) }},token).ConfigureAwait(false);
   var index=await RequestAsync("GetSceneItemIndex",ItemData(binding.SceneName,id),token).ConfigureAwait(false);
   var order=ItemData(binding.SceneName,placement.HelperItemId);order["sceneItemIndex"]=JsonUtil.Long(index,"sceneItemIndex",0)+1;
   await RequestAsync("SetSceneItemIndex",order,token).ConfigureAwait(false);
   placement.VisibilityTouched=true;ConfigStore.Save(config);
   await SetEnabledAsync(binding.SceneName,id,false,token).ConfigureAwait(false);
   placement.Committed=true;ConfigStore.Save(config);
  }
  catch(Exception){
   try{ await RemovePlacementAsync(placement,config,placement.PreviousEnabled,CancellationToken.None).ConfigureAwait(false); }
   catch(Exception ex){ Log.Write("Не удалось отменить размещение камеры: "+ex.Message); }
   throw;
  }
  await RenameCameraHelperAsync(placement,config,token).ConfigureAwait(false);
 }
 /// <summary>
 /// Removes a placement's helper scene, gives the original item the given visibility when it is still
 /// the same item, and forgets the placement.
 /// </summary>
 async Task RemovePlacementAsync(CameraPlacement placement,AppConfig config,bool enabled,CancellationToken token){
  await RemoveCameraHelperAsync(placement,token).ConfigureAwait(false);
  if(placement.VisibilityTouched && await SameOriginalAsync(placement,token).ConfigureAwait(false))
   await SetEnabledAsync(placement.SceneName,placement.OriginalItemId,enabled,token).ConfigureAwait(false);
  config.CameraPlacements.Remove(placement);ConfigStore.Save(config);
 }
 /// <summary>
 /// Puts every moved source of the current scene collection back, removes the camera helpers and
 /// shows the original camera items again. A source deleted meanwhile is reported and forgotten.
 /// </summary>
 public async Task<string> RestoreFrameLayoutAsync(AppConfig config,CancellationToken cancellationToken){
  EnsureConnected();
  await frameLayoutLock.WaitAsync(cancellationToken).ConfigureAwait(false);
  try{
   string collection=await CollectionAsync(cancellationToken).ConfigureAwait(false);
   int restored=0; var problems=new List<string>();
   foreach(CameraPlacement placement in config.CameraPlacements.FindAll(p=>p.Collection==collection)){
    try{ await RemovePlacementAsync(placement,config,placement.OriginalEnabled,cancellationToken).ConfigureAwait(false);restored++; }
    catch(OperationCanceledException){ throw; }
    catch(Exception ex){ problems.Add("«"+placement.SourceName+"»: "+ex.Message); }
   }
   foreach(SavedTransform saved in config.SavedTransforms.FindAll(s=>s.Collection==collection)){
    try{
     if(await SameOriginalAsync(new CameraPlacement{ SceneName=saved.SceneName,OriginalItemId=saved.SceneItemId,SourceName=saved.SourceName,SourceUuid=saved.SourceUuid },cancellationToken).ConfigureAwait(false)){
      var transform=json.Deserialize<Dictionary<string,object>>(saved.TransformJson);
      // Sizes are read-only in OBS, and empty bounds are below its minimum.
      foreach(string key in new[]{ "sourceWidth","sourceHeight","width","height" })transform.Remove(key);
      if(JsonUtil.String(transform,"boundsType","")=="OBS_BOUNDS_NONE"){ transform.Remove("boundsWidth");transform.Remove("boundsHeight"); }
      await SetTransformAsync(saved.SceneName,saved.SceneItemId,transform,cancellationToken).ConfigureAwait(false);
      restored++;
     }
     else problems.Add("«"+saved.SourceName+"» удалён или заменён в OBS, его расположение не восстановлено");
     config.SavedTransforms.Remove(saved);ConfigStore.Save(config);
    }
    catch(OperationCanceledException){ throw; }
    catch(Exception ex){ problems.Add("«"+saved.SourceName+"»: "+ex.Message); }
   }
   if(restored==0 && problems.Count==0)return "Bridge ещё ничего не перемещал в этой коллекции сцен";
   return "Исходное расположение возвращено: "+restored+(problems.Count>0?"\n"+string.Join("\n",problems):"");
  }
  finally{ frameLayoutLock.Release(); }
 }
 /// <summary>
 /// Rolls back camera placements that a crash left uncommitted in the current scene collection.
 /// </summary>
 public async Task RecoverCameraTransactionsAsync(AppConfig config,CancellationToken cancellationToken){
  if(!config.CameraPlacements.Exists(p=>!p.Committed))return;
  await frameLayoutLock.WaitAsync(cancellationToken).ConfigureAwait(false);
  try{
   string collection=await CollectionAsync(cancellationToken).ConfigureAwait(false);
   foreach(CameraPlacement placement in config.CameraPlacements.FindAll(p=>!p.Committed && p.Collection==collection)){
    await RemovePlacementAsync(placement,config,placement.PreviousEnabled,cancellationToken).ConfigureAwait(false);
    Log.Write("Незавершённое размещение камеры «"+placement.SourceName+"» отменено");
   }
  }
  finally{ frameLayoutLock.Release(); }
 }
}
}
