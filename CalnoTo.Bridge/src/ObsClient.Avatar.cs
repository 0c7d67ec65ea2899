/*
 * Puts a browser source showing the avatar into an OBS scene, or takes it out again. Each source
 * it creates is recorded as an AvatarPlacement in the config, so later calls can find and verify
 * it. Calls are serialised by avatarLock and limited to the current scene collection. When
 * enabling, a verified placement in the target scene is reused and only its URL is updated.
 * Otherwise a uniquely named 1920×1080 source is created and moved beneath the browser source
 * whose URL matches the overlay. The config is saved after every change to the placement list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoTo.Bridge {
internal sealed partial class ObsClient {
 /// <summary>
 /// Enabled: keeps a browser source with the avatar URL in config.AvatarScene (the current program
 /// scene when empty), created just under the overlay widget and remembered in
 /// config.AvatarPlacements. Disabled: removes only the sources OwnAvatarAsync confirms are ours and
 /// forgets every placement of this scene collection.
 /// </summary>
 public async Task<string> ApplyAvatarAsync(bool enabled,string url,string widgetUrl,AppConfig config,CancellationToken cancellationToken){
  EnsureConnected();
  // Held for the whole call, so two concurrent calls cannot both find no placement and each create
  // a source; it is released in finally.
  await avatarLock.WaitAsync(cancellationToken).ConfigureAwait(false);
  try{
   string collection=await CollectionAsync(cancellationToken).ConfigureAwait(false);
   if(!enabled){
    int removed=0;
    // FindAll returns a new list, which lets the loop remove entries from config.AvatarPlacements.
    // A placement is forgotten whether or not its source was confirmed as ours, and the config is
    // saved after each one.
    foreach(AvatarPlacement placement in config.AvatarPlacements.FindAll(p=>p.Collection==collection)){
     if(await OwnAvatarAsync(placement,config,cancellationToken).ConfigureAwait(false)){
      await RequestAsync("RemoveInput",new Dictionary<string,object>{{ "inputName",placement.SourceName }},cancellationToken).ConfigureAwait(false);
      removed++;
     }
     config.AvatarPlacements.Remove(placement);ConfigStore.Save(config);
    }
    return removed>0?"Аватар убран из OBS.":"Аватар выключен в редакторе. В OBS ничего не меняется.";
   }
   string scene=config.AvatarScene;
   if(string.IsNullOrEmpty(scene)){
    var program=await RequestAsync("GetCurrentProgramScene",null,cancellationToken).ConfigureAwait(false);
    // Tries currentProgramSceneName, then sceneName, and falls back to an empty name when neither
    // is present.
    scene=JsonUtil.String(program,"currentProgramSceneName",JsonUtil.String(program,"sceneName",""));
   }
   // The first placement that still checks out wins: its URL is rewritten only when it differs,
   // and the method returns. Placements that no longer check out are dropped and the search goes
   // on; if none remain, a new source is created.
   foreach(AvatarPlacement placement in config.AvatarPlacements.FindAll(p=>p.Collection==collection && p.SceneName==scene)){
    if(!await OwnAvatarAsync(placement,config,cancellationToken).ConfigureAwait(false)){ config.AvatarPlacements.Remove(placement);ConfigStore.Save(config);continue; }
    var settings=await RequestAsync("GetInputSettings",new Dictionary<string,object>{{ "inputName",placement.SourceName }},cancellationToken).ConfigureAwait(false);
    if(JsonUtil.String(JsonUtil.Dictionary(settings,"inputSettings"),"url","")!=url)
     await RequestAsync("SetInputSettings",new Dictionary<string,object>{{ "inputName",placement.SourceName },{ "inputSettings",new Dictionary<string,object>{{ "url",url }} }},cancellationToken).ConfigureAwait(false);
    return "Аватар размещён в сцене «"+scene+"».";
   }
   // The overlay's item in this scene, found by its URL; the avatar goes just under it.
   var items=await RequestAsync("GetSceneItemList",new Dictionary<string,object>{{ "sceneName",scene }},cancellationToken).ConfigureAwait(false);
   // A case-insensitive set of every input name, used only to choose a free name below.
   var taken=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   var inputs=await RequestAsync("GetInputList",null,cancellationToken).ConfigureAwait(false);
   foreach(object value in JsonUtil.Array(inputs,"inputs"))taken.Add(JsonUtil.String(value as Dictionary<string,object>,"inputName",""));
   string widget="";long widgetIndex=-1;
   // The loop never breaks, so when several browser sources match the overlay URL, the last one
   // listed is used. Each browser source in the scene costs one GetInputSettings round trip.
   foreach(object value in JsonUtil.Array(items,"sceneItems")){
    var item=value as Dictionary<string,object>;
    if(JsonUtil.String(item,"inputKind","")!="browser_source")continue;
    var settings=await RequestAsync("GetInputSettings",new Dictionary<string,object>{{ "inputName",JsonUtil.String(item,"sourceName","") }},cancellationToken).ConfigureAwait(false);
    if(!SameWidgetUrl(JsonUtil.String(JsonUtil.Dictionary(settings,"inputSettings"),"url",""),widgetUrl))continue;
    widget=JsonUtil.String(item,"sourceName","");widgetIndex=JsonUtil.Long(item,"sceneItemIndex",-1);
   }
   string name="ФИ · Аватар";
   // Appends (2), (3) and so on until the name is free; with the base name and (2) both taken, the
   // avatar gets (3).
   for(int number=2;taken.Contains(name);number++)name="ФИ · Аватар ("+number+")";
   var created=await RequestAsync("CreateInput",new Dictionary<string,object>{{ "sceneName",scene },{ "inputName",name },{ "inputKind","browser_source" },{ "sceneItemEnabled",true },
    { "inputSettings",new Dictionary<string,object>{{ "url",url },{ "width",1920 },{ "height",1080 },{ "fps",30 },{ "reroute_audio",false }} }},cancellationToken).ConfigureAwait(false);
   var added=new AvatarPlacement{ Collection=collection,SceneName=scene,SourceName=name,SourceUuid=JsonUtil.String(created,"inputUuid",""),WidgetSource=widget,ItemId=(int)JsonUtil.Long(created,"sceneItemId",-1) };
   // Saved before reordering, so the placement is remembered even if SetSceneItemIndex fails.
   config.AvatarPlacements.Add(added);ConfigStore.Save(config);
   // OBS counts item indexes from the bottom, and the new item starts on top. Giving it the
   // widget's index pushes the widget and everything above it up by one. For example, with the
   // widget at 2 and the avatar created at 4, the avatar moves to 2 and the widget to 3.
   if(widgetIndex>=0){
    var order=ItemData(scene,added.ItemId);order["sceneItemIndex"]=widgetIndex;
    await RequestAsync("SetSceneItemIndex",order,cancellationToken).ConfigureAwait(false);
   }
   // Without a widget, no reorder happens and the avatar stays on top, where CreateInput put it.
   return widget.Length>0?"Аватар добавлен в сцену «"+scene+"» под оверлеем.":"Аватар добавлен в сцену «"+scene+"». Оверлей в этой сцене не найден, аватар поверх остальных источников.";
  }
  finally{ avatarLock.Release(); }
 }
}
}
