// The in-memory scene collection of the OBS stand-in and the requests it answers. A request for a
// scene, item, input or filter that does not exist fails with OBS's own status codes (600
// ResourceNotFound, 601 ResourceAlreadyExists, 204 UnknownRequestType, 300 MissingRequestField).
using System.Text.Json;
using System.Text.Json.Nodes;
using CalnoTo.Bridge.Stubs;

sealed class ObsState
{
    private static readonly string[] Keys = { "sourceWidth", "sourceHeight", "positionX", "positionY", "rotation", "scaleX", "scaleY", "width", "height", "alignment", "boundsType", "boundsAlignment", "boundsWidth", "boundsHeight", "cropLeft", "cropRight", "cropTop", "cropBottom", "cropToBounds" };
    private readonly JsonObject state;
    private readonly string dump;
    private readonly object sync = new();

    public ObsState(JsonObject state, string dump)
    {
        this.state = state;
        this.dump = dump;
        state["presses"] ??= new JsonArray();
        foreach (var input in Inputs) { input["filters"] ??= new JsonArray(); input["settings"] ??= new JsonObject(); input["uuid"] ??= Guid.NewGuid().ToString(); }
        foreach (var scene in Scenes)
        {
            scene["uuid"] ??= Guid.NewGuid().ToString();
            scene["filters"] ??= new JsonArray();
            foreach (JsonObject item in (JsonArray)scene["items"]) item["transform"] = Normalize(item["transform"] as JsonObject ?? new JsonObject(), (string)item["source"]);
        }
        Save();
    }

    private IEnumerable<JsonObject> Inputs => ((JsonArray)state["inputs"]).Cast<JsonObject>();
    private IEnumerable<JsonObject> Scenes => ((JsonArray)state["scenes"]).Cast<JsonObject>();
    private double BaseWidth => (double)state["canvas"]["baseWidth"];
    private double BaseHeight => (double)state["canvas"]["baseHeight"];

    public JsonObject Handle(string type, JsonObject data)
    {
        lock (sync)
        {
            bool changed = true;
            // Several replies here are fixed, unlike in OBS. GetVersion always gives the same
            // websocket version and rpcVersion 1, with no list of available requests or image
            // formats. GetVideoSettings gives an output size equal to the canvas and 60 fps,
            // whatever the settings. GetSceneCollectionList lists only the current collection,
            // where OBS lists every collection.
            JsonObject result = type switch
            {
                "GetVersion" => Read(ref changed, new JsonObject { ["obsVersion"] = (string)state["obsVersion"], ["obsWebSocketVersion"] = "5.5.2", ["rpcVersion"] = 1 }),
                "GetCurrentProgramScene" => Read(ref changed, new JsonObject { ["currentProgramSceneName"] = (string)state["programScene"], ["sceneName"] = (string)state["programScene"], ["sceneUuid"] = (string)Scene(data, (string)state["programScene"])["uuid"] }),
                "GetSceneList" => Read(ref changed, SceneList()),
                "GetSceneCollectionList" => Read(ref changed, new JsonObject { ["currentSceneCollectionName"] = (string)state["collection"], ["sceneCollections"] = new JsonArray((string)state["collection"]) }),
                "GetVideoSettings" => Read(ref changed, new JsonObject { ["baseWidth"] = BaseWidth, ["baseHeight"] = BaseHeight, ["outputWidth"] = BaseWidth, ["outputHeight"] = BaseHeight, ["fpsNumerator"] = 60, ["fpsDenominator"] = 1 }),
                "GetStreamStatus" => Read(ref changed, StreamStatus()),
                "GetSceneItemList" => Read(ref changed, new JsonObject { ["sceneItems"] = new JsonArray(Items(Scene(data)).Select(Describe).ToArray()) }),
                "GetSceneItemId" => Read(ref changed, ItemId(data)),
                "GetSceneItemEnabled" => Read(ref changed, new JsonObject { ["sceneItemEnabled"] = (bool)Item(data)["enabled"] }),
                "SetSceneItemEnabled" => SetEnabled(data),
                "GetSceneItemIndex" => Read(ref changed, new JsonObject { ["sceneItemIndex"] = Items(Scene(data)).IndexOf(Item(data)) }),
                "SetSceneItemIndex" => SetIndex(data),
                "GetSceneItemTransform" => Read(ref changed, new JsonObject { ["sceneItemTransform"] = Item(data)["transform"].DeepClone() }),
                "SetSceneItemTransform" => SetTransform(data),
                "CreateSceneItem" => CreateSceneItem(data),
                "RemoveSceneItem" => RemoveSceneItem(data),
                "CreateScene" => CreateScene(data),
                "RemoveScene" => RemoveScene(data),
                "SetSceneName" => RenameScene(data),
                "GetInputList" => Read(ref changed, new JsonObject { ["inputs"] = new JsonArray(Inputs.Where(input => data["inputKind"] == null || (string)input["kind"] == (string)data["inputKind"]).Select(input => (JsonNode)new JsonObject { ["inputName"] = (string)input["name"], ["inputUuid"] = (string)input["uuid"], ["inputKind"] = (string)input["kind"] }).ToArray()) }),
                "GetInputSettings" => Read(ref changed, new JsonObject { ["inputKind"] = (string)Input(data)["kind"], ["inputSettings"] = Input(data)["settings"].DeepClone() }),
                "SetInputSettings" => SetInputSettings(data),
                "CreateInput" => CreateInput(data),
                "RemoveInput" => RemoveInput(data),
                "PressInputPropertiesButton" => Press(data),
                "GetSourceFilterList" => Read(ref changed, new JsonObject { ["filters"] = Filters(Text(data, "sourceName")).DeepClone() }),
                "CreateSourceFilter" => CreateFilter(data),
                "GetSourceScreenshot" => Read(ref changed, Screenshot(data)),
                _ => throw new RequestFailure(204, "Your request type is not valid.")
            };
            if (changed) Save();
            return result;
        }
    }

    private static JsonObject Read(ref bool changed, JsonObject result) { changed = false; return result; }

    private static string Text(JsonObject data, string key)
    {
        string value = data[key] is JsonValue node && node.TryGetValue(out string text) ? text : null;
        if (string.IsNullOrEmpty(value)) throw new RequestFailure(300, "Your request is missing the `" + key + "` field.");
        return value;
    }

    private static double Number(JsonNode node, double fallback) => node is JsonValue value && value.TryGetValue(out double number) ? number : fallback;

    private JsonObject Scene(JsonObject data, string name = null)
    {
        name ??= Text(data, "sceneName");
        return Scenes.FirstOrDefault(scene => (string)scene["name"] == name) ?? throw new RequestFailure(600, "No source was found by the name of `" + name + "`.");
    }

    private JsonObject Input(JsonObject data, string name = null)
    {
        name ??= Text(data, "inputName");
        return Inputs.FirstOrDefault(input => (string)input["name"] == name) ?? throw new RequestFailure(600, "No source was found by the name of `" + name + "`.");
    }

    private static List<JsonObject> Items(JsonObject scene) => ((JsonArray)scene["items"]).Cast<JsonObject>().ToList();

    private JsonObject Item(JsonObject data)
    {
        var scene = Scene(data);
        int id = (int)Number(data["sceneItemId"], -1);
        return Items(scene).FirstOrDefault(item => (int)item["id"] == id) ?? throw new RequestFailure(600, "No scene items were found in scene `" + (string)scene["name"] + "` with the ID `" + id + "`.");
    }

    private bool SourceExists(string name) => Inputs.Any(input => (string)input["name"] == name) || Scenes.Any(scene => (string)scene["name"] == name);

    private (double width, double height) SourceSize(string name)
    {
        var input = Inputs.FirstOrDefault(item => (string)item["name"] == name);
        return input != null ? (Number(input["width"], 0), Number(input["height"], 0)) : (BaseWidth, BaseHeight);
    }

    private JsonArray Filters(string source)
    {
        var owner = Inputs.Concat(Scenes).FirstOrDefault(item => (string)item["name"] == source) ?? throw new RequestFailure(600, "No source was found by the name of `" + source + "`.");
        return (JsonArray)(owner["filters"] ??= new JsonArray());
    }

    /// <summary>
    /// Fills every transform field and recomputes the read-only size fields, as OBS reports them.
    /// </summary>
    private JsonObject Normalize(JsonObject transform, string source)
    {
        var (width, height) = SourceSize(source);
        var result = new JsonObject
        {
            ["sourceWidth"] = width, ["sourceHeight"] = height,
            ["positionX"] = Number(transform["positionX"], 0), ["positionY"] = Number(transform["positionY"], 0), ["rotation"] = Number(transform["rotation"], 0),
            ["scaleX"] = Number(transform["scaleX"], 1), ["scaleY"] = Number(transform["scaleY"], 1),
            ["alignment"] = (int)Number(transform["alignment"], 5), ["boundsType"] = (string)transform["boundsType"] ?? "OBS_BOUNDS_NONE",
            ["boundsAlignment"] = (int)Number(transform["boundsAlignment"], 0), ["boundsWidth"] = Number(transform["boundsWidth"], 0), ["boundsHeight"] = Number(transform["boundsHeight"], 0),
            ["cropLeft"] = Number(transform["cropLeft"], 0), ["cropRight"] = Number(transform["cropRight"], 0), ["cropTop"] = Number(transform["cropTop"], 0), ["cropBottom"] = Number(transform["cropBottom"], 0),
            ["cropToBounds"] = transform["cropToBounds"] is JsonValue crop && crop.TryGetValue(out bool toBounds) && toBounds
        };
        double visibleWidth = width - (double)result["cropLeft"] - (double)result["cropRight"], visibleHeight = height - (double)result["cropTop"] - (double)result["cropBottom"];
        bool bounded = (string)result["boundsType"] != "OBS_BOUNDS_NONE";
        result["width"] = bounded ? (double)result["boundsWidth"] : visibleWidth * (double)result["scaleX"];
        result["height"] = bounded ? (double)result["boundsHeight"] : visibleHeight * (double)result["scaleY"];
        return result;
    }

    private JsonNode Describe(JsonObject item, int index)
    {
        string source = (string)item["source"];
        var input = Inputs.FirstOrDefault(entry => (string)entry["name"] == source);
        var scene = Scenes.FirstOrDefault(entry => (string)entry["name"] == source);
        // isGroup is always false here, whereas OBS reports true for an item that is a group.
        return new JsonObject
        {
            ["sceneItemId"] = (int)item["id"], ["sceneItemIndex"] = index, ["sourceName"] = source,
            ["sourceUuid"] = (string)(input ?? scene)?["uuid"] ?? "", ["sourceType"] = input != null ? "OBS_SOURCE_TYPE_INPUT" : "OBS_SOURCE_TYPE_SCENE",
            ["inputKind"] = (string)input?["kind"], ["isGroup"] = false, ["sceneItemEnabled"] = (bool)item["enabled"],
            ["sceneItemTransform"] = item["transform"].DeepClone()
        };
    }

    private JsonObject SceneList()
    {
        var list = Scenes.ToList();
        // OBS lists scenes bottom-up: the last scene in its panel has index 0.
        var scenes = new JsonArray(list.Select((scene, i) => (JsonNode)new JsonObject { ["sceneName"] = (string)scene["name"], ["sceneUuid"] = (string)scene["uuid"], ["sceneIndex"] = list.Count - 1 - i }).Reverse().ToArray());
        return new JsonObject { ["currentProgramSceneName"] = (string)state["programScene"], ["currentPreviewSceneName"] = null, ["scenes"] = scenes };
    }

    private JsonObject StreamStatus()
    {
        var stream = state["stream"] as JsonObject ?? new JsonObject();
        // outputBytes is always 0 here, while OBS reports the bytes sent so far.
        return new JsonObject { ["outputActive"] = stream["outputActive"]?.DeepClone() ?? false, ["outputReconnecting"] = stream["outputReconnecting"]?.DeepClone() ?? false, ["outputDuration"] = Number(stream["outputDuration"], 0), ["outputBytes"] = 0 };
    }

    private JsonObject ItemId(JsonObject data)
    {
        var scene = Scene(data);
        string source = Text(data, "sourceName");
        int offset = (int)Number(data["searchOffset"], 0);
        var matches = Items(scene).Where(item => (string)item["source"] == source).ToList();
        if (offset < 0 || offset >= matches.Count) throw new RequestFailure(600, "No scene items were found in the specified scene by that name or offset.");
        return new JsonObject { ["sceneItemId"] = (int)matches[offset]["id"] };
    }

    private JsonObject SetEnabled(JsonObject data)
    {
        if (data["sceneItemEnabled"] is not JsonValue value || !value.TryGetValue(out bool enabled)) throw new RequestFailure(300, "Your request is missing the `sceneItemEnabled` field.");
        Item(data)["enabled"] = enabled;
        return null;
    }

    private JsonObject SetIndex(JsonObject data)
    {
        var scene = Scene(data);
        var item = Item(data);
        var items = (JsonArray)scene["items"];
        int index = Math.Max(0, Math.Min(items.Count - 1, (int)Number(data["sceneItemIndex"], 0)));
        items.Remove(item);
        items.Insert(index, item);
        return null;
    }

    private JsonObject SetTransform(JsonObject data)
    {
        var item = Item(data);
        if (data["sceneItemTransform"] is not JsonObject changes) throw new RequestFailure(300, "Your request is missing the `sceneItemTransform` field.");
        var merged = (JsonObject)item["transform"].DeepClone();
        foreach (var change in changes) if (Array.IndexOf(Keys, change.Key) >= 0) merged[change.Key] = change.Value?.DeepClone();
        if ((string)merged["boundsType"] != "OBS_BOUNDS_NONE" && (Number(merged["boundsWidth"], 0) < 1 || Number(merged["boundsHeight"], 0) < 1))
            throw new RequestFailure(402, "The field value of `boundsWidth` or `boundsHeight` is below the minimum of `1`.");
        item["transform"] = Normalize(merged, (string)item["source"]);
        return null;
    }

    private JsonObject CreateSceneItem(JsonObject data)
    {
        var scene = Scene(data);
        string source = Text(data, "sourceName");
        if (!SourceExists(source)) throw new RequestFailure(600, "No source was found by the name of `" + source + "`.");
        if (source == (string)scene["name"]) throw new RequestFailure(602, "You cannot create a scene item of a scene within itself.");
        return new JsonObject { ["sceneItemId"] = AddItem(scene, source, data["sceneItemEnabled"] is not JsonValue value || !value.TryGetValue(out bool enabled) || enabled) };
    }

    private int AddItem(JsonObject scene, string source, bool enabled)
    {
        var items = Items(scene);
        // Ids are the current highest plus one, so removing the top item and then adding another
        // reuses its id. OBS takes ids from a per-scene counter and does not hand out the same id
        // again.
        int id = items.Count == 0 ? 1 : items.Max(item => (int)item["id"]) + 1;
        ((JsonArray)scene["items"]).Add(new JsonObject { ["id"] = id, ["source"] = source, ["enabled"] = enabled, ["transform"] = Normalize(new JsonObject(), source) });
        return id;
    }

    private JsonObject RemoveSceneItem(JsonObject data)
    {
        ((JsonArray)Scene(data)["items"]).Remove(Item(data));
        return null;
    }

    private JsonObject CreateScene(JsonObject data)
    {
        string name = Text(data, "sceneName");
        if (SourceExists(name)) throw new RequestFailure(601, "A source already exists by that scene name.");
        string uuid = Guid.NewGuid().ToString();
        ((JsonArray)state["scenes"]).Add(new JsonObject { ["name"] = name, ["uuid"] = uuid, ["items"] = new JsonArray(), ["filters"] = new JsonArray() });
        return new JsonObject { ["sceneUuid"] = uuid };
    }

    private JsonObject RemoveScene(JsonObject data)
    {
        var scene = Scene(data);
        string name = (string)scene["name"];
        if (name == (string)state["programScene"]) throw new RequestFailure(703, "The current program scene cannot be removed.");
        ((JsonArray)state["scenes"]).Remove(scene);
        // Removing a scene removes every item that shows it.
        foreach (var other in Scenes) foreach (var item in Items(other)) if ((string)item["source"] == name) ((JsonArray)other["items"]).Remove(item);
        return null;
    }

    private JsonObject RenameScene(JsonObject data)
    {
        var scene = Scene(data);
        string name = Text(data, "newSceneName"), old = (string)scene["name"];
        if (SourceExists(name)) throw new RequestFailure(601, "A source already exists by that new scene name.");
        scene["name"] = name;
        foreach (var other in Scenes) foreach (var item in Items(other)) if ((string)item["source"] == old) item["source"] = name;
        if ((string)state["programScene"] == old) state["programScene"] = name;
        return null;
    }

    private JsonObject SetInputSettings(JsonObject data)
    {
        var input = Input(data);
        if (data["inputSettings"] is not JsonObject settings) throw new RequestFailure(300, "Your request is missing the `inputSettings` field.");
        var current = (JsonObject)input["settings"];
        // The request's overlay field is ignored and settings are always merged; OBS, given
        // overlay false, resets the input to its defaults before applying them.
        foreach (var entry in settings) current[entry.Key] = entry.Value?.DeepClone();
        return null;
    }

    private JsonObject CreateInput(JsonObject data)
    {
        var scene = Scene(data);
        string name = Text(data, "inputName"), kind = Text(data, "inputKind");
        if (SourceExists(name)) throw new RequestFailure(601, "A source already exists by that input name.");
        var settings = data["inputSettings"] as JsonObject ?? new JsonObject();
        string uuid = Guid.NewGuid().ToString();
        ((JsonArray)state["inputs"]).Add(new JsonObject { ["name"] = name, ["uuid"] = uuid, ["kind"] = kind, ["width"] = Number(settings["width"], 800), ["height"] = Number(settings["height"], 600), ["settings"] = settings.DeepClone(), ["filters"] = new JsonArray() });
        int id = AddItem(scene, name, data["sceneItemEnabled"] is not JsonValue value || !value.TryGetValue(out bool enabled) || enabled);
        return new JsonObject { ["inputUuid"] = uuid, ["sceneItemId"] = id };
    }

    private JsonObject RemoveInput(JsonObject data)
    {
        var input = Input(data);
        string name = (string)input["name"];
        ((JsonArray)state["inputs"]).Remove(input);
        foreach (var scene in Scenes) foreach (var item in Items(scene)) if ((string)item["source"] == name) ((JsonArray)scene["items"]).Remove(item);
        return null;
    }

    private JsonObject Press(JsonObject data)
    {
        var input = Input(data);
        string property = Text(data, "propertyName");
        // Only the refreshnocache button of a browser source is accepted, and the press is only
        // recorded in presses. OBS presses any button property of any input, and a browser source
        // really reloads.
        if ((string)input["kind"] != "browser_source" || property != "refreshnocache") throw new RequestFailure(600, "Unable to find a property by that name.");
        ((JsonArray)state["presses"]).Add(new JsonObject { ["inputName"] = (string)input["name"], ["propertyName"] = property });
        return null;
    }

    private JsonObject CreateFilter(JsonObject data)
    {
        var filters = Filters(Text(data, "sourceName"));
        string name = Text(data, "filterName");
        if (filters.Any(filter => (string)filter["filterName"] == name)) throw new RequestFailure(601, "A filter already exists by that name.");
        filters.Add(new JsonObject { ["filterName"] = name, ["filterKind"] = Text(data, "filterKind"), ["filterIndex"] = filters.Count, ["filterEnabled"] = true, ["filterSettings"] = data["filterSettings"]?.DeepClone() ?? new JsonObject() });
        return null;
    }

    /// <summary>
    /// A PNG of the source's aspect, imageWidth wide: a test picture with a light disc in the
    /// middle, so a preview shows where the source's centre and edges are.
    /// </summary>
    private JsonObject Screenshot(JsonObject data)
    {
        string source = Text(data, "sourceName");
        if (!SourceExists(source)) throw new RequestFailure(600, "No source was found by the name of `" + source + "`.");
        // Only png is accepted here, while OBS takes any format it lists as a supported image
        // format.
        if ((string)data["imageFormat"] != "png") throw new RequestFailure(400, "Your specified image format is invalid or not supported by this system.");
        var (sourceWidth, sourceHeight) = SourceSize(source);
        int width = (int)Math.Max(8, Number(data["imageWidth"], sourceWidth));
        int height = (int)Math.Max(8, Math.Round(width * sourceHeight / Math.Max(1, sourceWidth)));
        // The image is a generated test picture, not a render of the source as OBS returns it.
        return new JsonObject { ["imageData"] = "data:image/png;base64," + Convert.ToBase64String(Png.TestPicture(width, height)) };
    }

    private void Save()
    {
        if (dump.Length == 0) return;
        File.WriteAllText(dump + ".tmp", state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(dump + ".tmp", dump, true);
    }
}

