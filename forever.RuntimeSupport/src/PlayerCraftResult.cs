/*
 * Describes the craft catalog reply and the per-item inventory view the client reads from it. A
 * PlayerCraftCatalog travels as one binary payload: a header, up to 32 recipes each with three
 * bounded item lists, a context byte and an optional version-2 trailer carrying a definition hash.
 * Encode and Decode both call Validate, so the two ends agree on counts, key rules, ownership
 * rules and hash format. IsMissing and HasAll then answer availability from the Owned figures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace forever.RuntimeSupport;

/// <summary>One catalog item/input. Owned is authoritative player inventory, or -1.</summary>
public sealed class PlayerCraftItem
{
    public string Key = "";
    public int Amount;
    /// <summary>
    /// -1 means the amount held is unknown. Validate requires -1 on every output, and also on every
    /// input and tool when InventoryKnown is false.
    /// </summary>
    public int Owned = -1;
}

/// <summary>One recipe in the craft catalog with its inputs, outputs and tools.</summary>
public sealed class PlayerCraftRecipeView
{
    public string Id = "";
    public List<PlayerCraftItem> Inputs = new List<PlayerCraftItem>();
    public List<PlayerCraftItem> Outputs = new List<PlayerCraftItem>();
    public List<PlayerCraftItem> Tools = new List<PlayerCraftItem>();
    public float SecondsPerCycle;

    /// <summary>Whether one input/tool is absent from an authoritative inventory.</summary>
    public bool IsMissing(PlayerCraftItem item, bool tool, int cycles)
        => item.Owned >= 0 &&
           item.Owned < (tool ? 1L : (long)item.Amount * cycles);

    /// <summary>Whether the authoritative inventory has every input and tool for cycles.</summary>
    public bool HasAll(int cycles)
    {
        // This is stricter than IsMissing: an unknown Owned (-1) counts as not having the item.
        // Example with cycles 4: an input of Amount 3 needs 12 held, so Owned 10 fails, while a
        // tool needs only 1 held whatever the cycles. Outputs are not checked, and a recipe with
        // no inputs or tools returns true.
        foreach (PlayerCraftItem input in Inputs)
            if (input.Owned < 0 || IsMissing(input, false, cycles)) return false;
        foreach (PlayerCraftItem tool in Tools)
            if (tool.Owned < 0 || IsMissing(tool, true, cycles)) return false;
        return true;
    }
}

/// <summary>Complete bounded worksite creation catalog and request result.</summary>
public sealed class PlayerCraftCatalog
{
    /// <summary>
    /// MaxRecipes, MaxInputs, MaxOutputs and MaxTools stay below 256 because each count is written
    /// as a single byte.
    /// </summary>
    public const int MaxCycles = 10;
    public const int MaxRecipes = 32;
    public const int MaxInputs = 16;
    public const int MaxOutputs = 8;
    public const int MaxTools = 8;
    public const int MaxKeyLength = 128;
    public const int MaxPayload = 32 * 1024;
    public string WorksiteId = "";
    public PlayerCraftAction Action;
    public string Reason = "ok";
    public Guid SiteId;
    public List<PlayerCraftRecipeView> Recipes = new List<PlayerCraftRecipeView>();
    /// <summary>True only when player state was authoritative.</summary>
    public bool InventoryKnown;
    public PlayerCraftContext Context;
    /// <summary>Definition binding, a 64-character lowercase hex hash or empty.</summary>
    public string DefinitionHash = "";
    public bool CraftV2Available;

    public bool Succeeded => Reason == "ok";

    /// <summary>
    /// Writes the action byte, reason, 16 id bytes, worksite id and InventoryKnown, then the recipe
    /// count byte. Each recipe follows as its id, SecondsPerCycle and its input, output and tool
    /// lists, and the context byte comes last. Strings use BinaryWriter's length prefix with UTF-8.
    /// </summary>
    public byte[] Encode()
    {
        Validate();
        using (MemoryStream stream = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write((byte)Action);
            writer.Write(Reason);
            writer.Write(SiteId.ToByteArray());
            writer.Write(WorksiteId);
            writer.Write(InventoryKnown);
            writer.Write((byte)Recipes.Count);
            foreach (PlayerCraftRecipeView recipe in Recipes)
            {
                writer.Write(recipe.Id);
                writer.Write(recipe.SecondsPerCycle);
                WriteItems(writer, recipe.Inputs);
                WriteItems(writer, recipe.Outputs);
                WriteItems(writer, recipe.Tools);
            }
            writer.Write((byte)Context);
            // Version 2 is additive so v1 catalogs remain decodable.
            if (DefinitionHash.Length != 0)
            {
                // The trailer starts with version byte 2 and is written only for a non-empty hash.
                // Validate already refuses CraftV2Available without a 64-character hash, so
                // omitting the trailer loses nothing.
                writer.Write((byte)2);
                writer.Write(DefinitionHash);
                writer.Write(CraftV2Available);
            }
            // Size is checked after writing, so an oversized catalog throws instead of producing a
            // payload that Decode would refuse.
            if (stream.Length > MaxPayload) throw new FormatException("Craft catalog too large.");
            return stream.ToArray();
        }
    }

    public static PlayerCraftCatalog Decode(byte[] payload)
    {
        // 22 bytes is the shortest layout: action 1, empty reason prefix 1, id 16, empty worksite
        // prefix 1, InventoryKnown 1, recipe count 1, context 1.
        if (payload == null || payload.Length < 22 || payload.Length > MaxPayload)
            throw new FormatException("Invalid craft catalog size.");
        try
        {
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                PlayerCraftCatalog catalog = new PlayerCraftCatalog
                {
                    Action = (PlayerCraftAction)reader.ReadByte(),
                    Reason = reader.ReadString(),
                    SiteId = new Guid(reader.ReadBytes(16)),
                    WorksiteId = reader.ReadString(),
                    InventoryKnown = reader.ReadBoolean()
                };
                int recipeCount = reader.ReadByte();
                if (recipeCount > MaxRecipes) throw new FormatException("Too many craft recipes.");
                for (int i = 0; i < recipeCount; i++)
                {
                    PlayerCraftRecipeView recipe = new PlayerCraftRecipeView
                    {
                        Id = reader.ReadString(),
                        SecondsPerCycle = reader.ReadSingle()
                    };
                    ReadItems(reader, recipe.Inputs, MaxInputs);
                    ReadItems(reader, recipe.Outputs, MaxOutputs);
                    ReadItems(reader, recipe.Tools, MaxTools);
                    catalog.Recipes.Add(recipe);
                }
                catalog.Context = (PlayerCraftContext)reader.ReadByte();
                // Bytes left after the context can only be the version-2 trailer. A payload
                // without them decodes as version 1 with an empty hash and CraftV2Available false.
                if (stream.Position != stream.Length)
                {
                    // The next byte is the binding-version discriminator.
                    if (reader.ReadByte() != 2) throw new FormatException("craft_catalog_version");
                    catalog.DefinitionHash = reader.ReadString();
                    catalog.CraftV2Available = reader.ReadBoolean();
                }
                if (stream.Position != stream.Length)
                    throw new FormatException("Trailing craft catalog bytes.");
                catalog.Validate();
                return catalog;
            }
        }
        catch (IOException exception) { throw new FormatException("Truncated craft catalog.", exception); }
        catch (ArgumentException exception) { throw new FormatException("Invalid craft catalog.", exception); }
    }

    /// <summary>
    /// Also used by PlayerCraftRequest for recipe names. A key must be non-empty, at most maximum
    /// characters long, and free of control characters, line breaks included.
    /// </summary>
    internal static bool IsKey(string value, int maximum)
    {
        if (string.IsNullOrEmpty(value) || value.Length > maximum) return false;
        foreach (char c in value)
            if (char.IsControl(c) || c == '\n' || c == '\r') return false;
        return true;
    }

    /// <summary>
    /// A reason is 1 to 64 characters of a-z, 0-9 or underscore, so "ok" passes and "Not ok" fails
    /// on the capital and the space.
    /// </summary>
    private static bool IsReason(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 64) return false;
        foreach (char c in value)
            if (c < 'a' || c > 'z') if (c < '0' || c > '9') if (c != '_') return false;
        return true;
    }

    /// <summary>
    /// Returns true for an empty string, so callers check the length separately.
    /// </summary>
    private static bool IsLowerHex(string value)
    {
        foreach (char c in value)
            if (c < '0' || c > '9') if (c < 'a' || c > 'f') return false;
        return true;
    }

    private static void WriteItems(BinaryWriter writer, List<PlayerCraftItem> items)
    {
        writer.Write((byte)items.Count);
        foreach (PlayerCraftItem item in items)
        {
            writer.Write(item.Key);
            writer.Write(item.Amount);
            writer.Write(item.Owned);
        }
    }

    private static void ReadItems(BinaryReader reader, List<PlayerCraftItem> items,
        int maximum)
    {
        int count = reader.ReadByte();
        if (count > maximum) throw new FormatException("Too many craft items.");
        for (int i = 0; i < count; i++)
            items.Add(new PlayerCraftItem { Key = reader.ReadString(),
                Amount = reader.ReadInt32(), Owned = reader.ReadInt32() });
    }

    /// <summary>
    /// Checks the binding first: DefinitionHash must be empty or exactly 64 lowercase hex
    /// characters, and CraftV2Available demands the 64-character form. After that, only a List
    /// reply may carry recipes, and an Inventory context must have an empty SiteId and WorksiteId.
    /// A Worksite context is not required to name a site here.
    /// </summary>
    private void Validate()
    {
        if (DefinitionHash == null || (CraftV2Available && DefinitionHash.Length != 64)
            || (DefinitionHash.Length != 0 && (DefinitionHash.Length != 64
                || !IsLowerHex(DefinitionHash))))
            throw new FormatException("craft_catalog_binding_invalid");
        if (!Enum.IsDefined(typeof(PlayerCraftAction), Action) || !IsReason(Reason)
            || WorksiteId == null || WorksiteId.Length > MaxKeyLength
            || Recipes == null || Recipes.Count > MaxRecipes
            || ((Action != PlayerCraftAction.List && Recipes.Count > 0)
            || ((Context != PlayerCraftContext.Worksite && Context != PlayerCraftContext.Inventory)
                || (Context == PlayerCraftContext.Inventory &&
                    (SiteId != Guid.Empty || WorksiteId.Length > 0)))))
            throw new FormatException("Invalid craft catalog fields.");
        // Recipe ids must be unique ignoring case, so "Plank" and "plank" together are refused.
        // Each recipe also needs a finite SecondsPerCycle from 0 to 86400 and at least one output.
        HashSet<string> recipes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (PlayerCraftRecipeView recipe in Recipes)
        {
            if (recipe == null || !IsKey(recipe.Id, MaxKeyLength) || !recipes.Add(recipe.Id) ||
                float.IsNaN(recipe.SecondsPerCycle) || float.IsInfinity(recipe.SecondsPerCycle) ||
                recipe.SecondsPerCycle < 0f || recipe.SecondsPerCycle > 86400f ||
                !ValidItems(recipe.Inputs, MaxInputs, true) ||
                !ValidItems(recipe.Outputs, MaxOutputs, false) ||
                !ValidItems(recipe.Tools, MaxTools, true) || recipe.Outputs.Count == 0)
                throw new FormatException("Invalid craft recipe.");
        }
    }

    /// <summary>
    /// Within one list, keys must be unique ignoring case and Amount must run from 1 to 100000.
    /// Outputs (owned false) must have Owned -1. Inputs and tools need Owned of at least 0 when
    /// InventoryKnown is true, and exactly -1 otherwise.
    /// </summary>
    private bool ValidItems(List<PlayerCraftItem> items, int maximum, bool owned)
    {
        if (items == null || items.Count > maximum) return false;
        HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (PlayerCraftItem item in items)
            if (item == null || !IsKey(item.Key, MaxKeyLength) || !keys.Add(item.Key) ||
                item.Amount < 1 || item.Amount > 100000 ||
                (!owned ? item.Owned != -1 : item.Owned < -1 ||
                (InventoryKnown && item.Owned < 0) || (!InventoryKnown && item.Owned != -1)))
                return false;
        return true;
    }
}
