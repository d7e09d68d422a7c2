/*
 * Carries the state of one craft job in a fixed binary layout. Encode and Decode both run
 * Validate. Progress and Active give the view its completion fraction and whether the job is still
 * running.
 */
using System;
using System.IO;
using System.Text;

namespace forever.RuntimeSupport;

/// <summary>One authoritative status of the local player's craft job.</summary>
public sealed class PlayerCraftStatus
{
    public Guid JobId;
    public PlayerCraftPhase Phase;
    public string Recipe = "";
    public string Worksite = "";
    public string Inputs = "";
    public string Outputs = "";
    public int Cycles;
    public float ElapsedSeconds;
    public float DurationSeconds;

    /// <summary>Bounded completion for the status view.</summary>
    public float Progress => DurationSeconds > 0f
        ? Math.Min(1f, ElapsedSeconds / DurationSeconds) : 0f;

    /// <summary>True while a started craft is still in progress.</summary>
    public bool Active => Phase == PlayerCraftPhase.Planning ||
        Phase == PlayerCraftPhase.Working || Phase == PlayerCraftPhase.Confirming;

    /// <summary>
    /// The layout is a phase byte, 16 job id bytes, four length-prefixed UTF-8 strings, then
    /// cycles, elapsed time and duration as 4-byte values.
    /// </summary>
    public byte[] Encode()
    {
        Validate();
        using (MemoryStream stream = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write((byte)Phase);
            writer.Write(JobId.ToByteArray());
            writer.Write(Recipe);
            writer.Write(Worksite);
            writer.Write(Inputs);
            writer.Write(Outputs);
            writer.Write(Cycles);
            writer.Write(ElapsedSeconds);
            writer.Write(DurationSeconds);
            return stream.ToArray();
        }
    }

    public static PlayerCraftStatus Decode(byte[] payload)
    {
        // 33 bytes is the shortest layout: phase 1, id 16, four empty string prefixes 4, cycles 4,
        // two floats 8.
        if (payload == null || payload.Length < 33 || payload.Length > 8192)
            throw new FormatException("Invalid craft status size.");
        try
        {
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                PlayerCraftStatus status = new PlayerCraftStatus
                {
                    Phase = (PlayerCraftPhase)reader.ReadByte(),
                    JobId = new Guid(reader.ReadBytes(16)),
                    Recipe = reader.ReadString(),
                    Worksite = reader.ReadString(),
                    Inputs = reader.ReadString(),
                    Outputs = reader.ReadString(),
                    Cycles = reader.ReadInt32(),
                    ElapsedSeconds = reader.ReadSingle(),
                    DurationSeconds = reader.ReadSingle()
                };
                if (stream.Position != stream.Length)
                    throw new FormatException("Trailing craft status bytes.");
                status.Validate();
                return status;
            }
        }
        catch (IOException exception) { throw new FormatException("Truncated craft status.", exception); }
        catch (ArgumentException exception) { throw new FormatException("Invalid craft status.", exception); }
    }

    private void Validate()
    {
        // Phase bytes 0 to 7 pass. Strings are capped at 128 characters for recipe and worksite
        // and 768 for inputs and outputs, and cycles must run from 0 to 10000. Both times must be
        // finite and non-negative, and ElapsedSeconds may not exceed DurationSeconds, which is at
        // most 365 days (31,536,000 s). A validated status therefore has Progress from 0 to 1
        // without the clamp: for example, 30 of 120 s gives 0.25.
        if ((byte)Phase > 7 || Recipe == null || Worksite == null ||
            Inputs == null || Outputs == null || Recipe.Length > PlayerCraftRequest.MaxRecipeLength ||
            Worksite.Length > PlayerCraftCatalog.MaxKeyLength || Inputs.Length > 768 || Outputs.Length > 768 ||
            Cycles < 0 || Cycles > 10000 || !Finite(ElapsedSeconds) ||
            !Finite(DurationSeconds) ||
            ElapsedSeconds < 0f || DurationSeconds < 0f || ElapsedSeconds > DurationSeconds ||
            DurationSeconds > 365f * 86400f)
            throw new FormatException("Invalid craft status fields.");
    }

    /// <summary>
    /// NaN and both infinities count as not finite.
    /// </summary>
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
