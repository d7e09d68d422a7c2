/*
 * Carries one player craft command in a fixed binary layout and refuses to encode or accept any
 * request whose fields break the rules in Validate. Encode and Decode both run it, so every
 * payload either side handles passes the same checks.
 */
using System;
using System.IO;
using System.Text;

namespace forever.RuntimeSupport;

/// <summary>Binary craft request: list, start or cancel.</summary>
public sealed class PlayerCraftRequest
{
    public const int MaxRecipeLength = 128;
    public PlayerCraftAction Action;
    public Guid SiteId;
    public string Recipe = "";
    public int Cycles;
    public PlayerCraftContext Context;

    public byte[] Encode()
    {
        Validate();
        using (MemoryStream stream = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write((byte)Action);
            writer.Write(SiteId.ToByteArray());
            writer.Write(Recipe);
            writer.Write(Cycles);
            writer.Write((byte)Context);
            return stream.ToArray();
        }
    }

    public static PlayerCraftRequest Decode(byte[] payload)
    {
        // 23 bytes is the shortest layout: action 1, id 16, empty recipe length prefix 1, cycles
        // 4, context 1. The 128-character recipe cap keeps legal payloads near 408 bytes at most,
        // under 512.
        if (payload == null || payload.Length < 23 || payload.Length > 512)
            throw new FormatException("Invalid craft request size.");
        try
        {
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                PlayerCraftRequest request = new PlayerCraftRequest
                {
                    Action = (PlayerCraftAction)reader.ReadByte(),
                    SiteId = new Guid(reader.ReadBytes(16)),
                    Recipe = reader.ReadString(),
                    Cycles = reader.ReadInt32(),
                    Context = (PlayerCraftContext)reader.ReadByte()
                };
                // Trailing bytes are refused, so each accepted payload has exactly one reading.
                if (stream.Position != stream.Length)
                    throw new FormatException("Trailing craft request bytes.");
                request.Validate();
                return request;
            }
        }
        catch (IOException exception) { throw new FormatException("Truncated craft request.", exception); }
        catch (ArgumentException exception) { throw new FormatException("Invalid craft request.", exception); }
    }

    private void Validate()
    {
        bool inventory = Context == PlayerCraftContext.Inventory;
        bool idOK = inventory ? SiteId == Guid.Empty : SiteId != Guid.Empty;
        // Context must be Worksite or Inventory. Inventory requires an empty SiteId and Worksite a
        // non-empty one. List carries no recipe or cycles. Start needs a valid recipe key and 1 to
        // PlayerCraftCatalog.MaxCycles (10) cycles. Cancel skips that SiteId rule and always needs
        // an empty SiteId. A byte that maps to no named action falls to the default arm and fails.
        bool ok = Recipe != null && (Context == PlayerCraftContext.Worksite || inventory) && Action switch
        {
            PlayerCraftAction.List => idOK && Recipe.Length == 0 && Cycles == 0,
            PlayerCraftAction.Start => idOK && PlayerCraftCatalog.IsKey(Recipe, MaxRecipeLength) &&
                Cycles >= 1 && Cycles <= PlayerCraftCatalog.MaxCycles,
            PlayerCraftAction.Cancel => SiteId == Guid.Empty && Recipe.Length == 0 && Cycles == 0,
            _ => false
        };
        if (!ok) throw new FormatException("Invalid craft request fields.");
    }
}
