/*
 * Checks, serializes, parses and merges equipment visual presets as one versioned JSON document. A
 * preset holds a placement transform, an optional tint and per-material colors for a body, item
 * and slot. Encode validates each preset, rejects repeated body/item/slot keys, sorts by key with
 * ordinal comparison and canonicalizes under a 1 MiB cap. Decode checks the document shape,
 * deserializes strictly and runs the same Encode checks. Merge validates both inputs, overlays
 * changes onto copies of the current presets by key, and validates the result. The Copy methods
 * clone arrays so merged lists never share arrays with their inputs.
 */
using System.Linq;
using Newtonsoft.Json;

namespace forever.RuntimeSupport;

public sealed class EquipmentMaterialTint
{
    [JsonProperty("path",Required=Required.Always)] public string Path { get; set; } = "";
    [JsonProperty("material",Required=Required.Always)] public int Material { get; set; }
    [JsonProperty("color",Required=Required.Always)] public float[] Color { get; set; } = new float[]{1,1,1,1};
    /// <summary>
    /// Color is cloned rather than shared, so editing the copy's color leaves the source tint
    /// unchanged.
    /// </summary>
    public EquipmentMaterialTint Copy()=>new(){Path=Path,Material=Material,Color=(float[])Color.Clone()};
}
public sealed class EquipmentVisualPreset
{
    [JsonProperty("body",Required=Required.Always)] public string Body { get; set; } = "";
    [JsonProperty("item",Required=Required.Always)] public string Item { get; set; } = "";
    [JsonProperty("slot",Required=Required.Always)] public string Slot { get; set; } = "";
    [JsonProperty("position",Required=Required.Always)] public float[] Position { get; set; } = new float[3];
    [JsonProperty("rotation",Required=Required.Always)] public float[] Rotation { get; set; } = new float[3];
    [JsonProperty("scale",Required=Required.Always)] public float[] Scale { get; set; } = new float[]{1,1,1};
    /// <summary>
    /// Tint is the only field allowed to be null, but Required.AllowNull still requires the "tint"
    /// property to be present in the JSON.
    /// </summary>
    [JsonProperty("tint",Required=Required.AllowNull)] public float[]? Tint { get; set; }
    [JsonProperty("materials",Required=Required.Always)] public System.Collections.Generic.List<EquipmentMaterialTint> Materials { get; set; } = new();
    /// <summary>
    /// The default of true only applies to code-built presets, because Required.Always forces every
    /// decoded preset to state the flag.
    /// </summary>
    [JsonProperty("torchPose",Required=Required.Always)] public bool TorchPose { get; set; } = true;
    /// <summary>
    /// This is a deep copy: each transform array is cloned, and each material entry is copied
    /// through its own Copy.
    /// </summary>
    public EquipmentVisualPreset Copy()=>new(){Body=Body,Item=Item,Slot=Slot,Position=(float[])Position.Clone(),Rotation=(float[])Rotation.Clone(),Scale=(float[])Scale.Clone(),Tint=Tint==null?null:(float[])Tint.Clone(),TorchPose=TorchPose,Materials=Materials.Select(t=>t.Copy()).ToList()};
}
public static class EquipmentVisualPresets
{
    public const string Document="equipment_visual_presets";public const string Permission="world.design";
    public const string MainHand="main_hand";public const string OffHand="off_hand";
    public const string TorchClip="Idle_Torch_Loop";
    public const int MaxPresets=4096,MaxContentBytes=1024*1024;
    /// <summary>
    /// This key identifies a preset for duplicate checks, sorting and merging. For example, Body
    /// "B", Item "axe_1" and Slot "off_hand" give "B\naxe_1\noff_hand".
    /// </summary>
    public static string Key(EquipmentVisualPreset preset)=>preset.Body+"\n"+preset.Item+"\n"+preset.Slot;
    public static void Validate(EquipmentVisualPreset preset)
    {
        // The Item must be 1–100 characters. Every Position component must lie in [-2,2], every
        // Rotation component in [-180,180] and every Scale component in [0.01,10]. A present Tint
        // needs four values in [0,1], and a preset may have at most 128 materials.
        if(preset==null||!CharacterBodyAssets.IsSupportedCharacter(preset.Body)||string.IsNullOrEmpty(preset.Item)||preset.Item.Length>100||(preset.Slot!=MainHand&&preset.Slot!=OffHand)||!Vector(preset.Position,3,-2,2)||!Vector(preset.Rotation,3,-180,180)||!Vector(preset.Scale,3,.01f,10)||(preset.Tint!=null&&!Vector(preset.Tint,4,0,1))||preset.Materials==null||preset.Materials.Count>128)throw new System.FormatException("equipment_visual_invalid_preset");
        // Item may contain only ASCII letters, digits and underscore, so it can never hold the
        // newline that Key uses as a separator.
        foreach(char c in preset.Item)if(!((c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='_'))throw new System.FormatException("equipment_visual_invalid_item");
        var materialKeys=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach(var t in preset.Materials)
        {
            // The material index must be 0–127, the path at most 128 characters, and the color
            // four values in [0,1]. Each path and index pair may appear only once per preset.
            if(t==null||t.Path==null||t.Path.Length>128||t.Material<0||t.Material>=128||!Vector(t.Color,4,0,1)||!materialKeys.Add(t.Path+":"+t.Material))throw new System.FormatException("equipment_visual_invalid_material");
            // An empty path is accepted. Otherwise each slash-separated segment must be 1–4
            // digits, so "0/12/3" passes while "0//3" and "12345" fail.
            if(t.Path.Length>0)foreach(var part in t.Path.Split('/'))if(part.Length==0||part.Length>4||part.Any(c=>c<'0'||c>'9'))throw new System.FormatException("equipment_visual_invalid_material_path");
        }
    }
    /// <summary>
    /// Bounds are inclusive. NaN, infinities, a null array and a wrong length are all rejected.
    /// </summary>
    private static bool Vector(float[] values,int length,float min,float max)=>values!=null&&values.Length==length&&values.All(v=>!float.IsNaN(v)&&!float.IsInfinity(v)&&v>=min&&v<=max);
    public static string Encode(System.Collections.Generic.IReadOnlyList<EquipmentVisualPreset> presets)
    {
        if(presets==null||presets.Count>MaxPresets)throw new System.FormatException("equipment_visual_limit");
        var keys=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach(var preset in presets)
        {
            Validate(preset);
            if(!keys.Add(Key(preset)))throw new System.FormatException("equipment_visual_duplicate");
        }
        // Ordinal sorting by Key makes the output the same whatever order the caller passed the
        // presets in.
        return SettingsSync.Canonicalize(JsonConvert.SerializeObject(new{version=1,presets=presets.OrderBy(Key,System.StringComparer.Ordinal)}),MaxContentBytes);
    }
    public static System.Collections.Generic.List<EquipmentVisualPreset> Decode(string json)
    {
        try
        {
            var root=Newtonsoft.Json.Linq.JObject.Parse(SettingsSync.Canonicalize(json,MaxContentBytes));
            // The root must have exactly two properties: an integer "version" whose text is "1",
            // and a "presets" array of at most MaxPresets entries.
            if(root.Count!=2||(root["version"]?.Type!=Newtonsoft.Json.Linq.JTokenType.Integer)||root["version"].ToString()!="1"||!(root["presets"] is Newtonsoft.Json.Linq.JArray presets)||presets.Count>MaxPresets)throw new System.FormatException("equipment_visual_invalid_document");
            // Unknown properties and nesting deeper than 8 levels fail deserialization instead of
            // being ignored.
            var decoded=JsonConvert.DeserializeObject<System.Collections.Generic.List<EquipmentVisualPreset>>(presets.ToString(),new JsonSerializerSettings{MissingMemberHandling=MissingMemberHandling.Error,MaxDepth=8})??throw new System.FormatException("equipment_visual_invalid_document");
            // Encode runs only for its validation and duplicate-key checks, and its returned
            // string is discarded.
            Encode(decoded);
            return decoded;
        }
        catch(JsonException exception){throw new System.FormatException("equipment_visual_invalid_document",exception);}
    }
    public static System.Collections.Generic.List<EquipmentVisualPreset> Merge(System.Collections.Generic.IReadOnlyList<EquipmentVisualPreset> current,System.Collections.Generic.IReadOnlyList<EquipmentVisualPreset> changes)
    {
        // Both lists are validated first, so two changes with the same key throw instead of the
        // last one winning.
        Encode(current);Encode(changes);
        var map=current.ToDictionary(Key,p=>p.Copy(),System.StringComparer.Ordinal);
        // A change replaces the whole preset with the same key. Presets that no change mentions
        // are kept, so Merge can add or replace but never remove.
        foreach(var change in changes)map[Key(change)]=change.Copy();
        // The result is revalidated because combining lists can exceed the limit, for example 4000
        // current presets plus 200 new keys gives 4200, which is over MaxPresets.
        var result=map.Values.OrderBy(Key,System.StringComparer.Ordinal).ToList();Encode(result);return result;
    }
    public static string Hash(string content)=>SettingsSync.Hash(content,MaxContentBytes);
}
