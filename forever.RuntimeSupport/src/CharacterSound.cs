/*
 * CharacterSound is a checked record of exactly 32 bytes: a 16-byte id, a 32-bit sequence and
 * three 4-byte coordinates, written and read back with BinaryWriter and BinaryReader.
 * ChatRequestIdentity makes sure a /give chat command ends in a request GUID and adds a fresh one
 * when it does not. ClientFrameKpiWindow takes the button and state mask captured by
 * SampleRunningFrame and charges the next RecordCompletedFrame time to it, building per-class
 * totals, a worst-frame record and a bounded sample buffer for percentiles. It also builds text
 * reports capped at 1000 characters and fits optional key=value lines into a byte budget.
 */
using System;
using System.IO;
using System.Linq;

namespace forever.RuntimeSupport
{
    /// <summary>One eager voice event: the source identity, its event number, and a waist-height position.</summary>
    public readonly struct CharacterSound
    {
        public const float DefaultDistance = 35f;
        public const float MinDistance = 5f;
        public const float MaxDistance = 100f;

        public readonly Guid CharacterId;
        public readonly int Sequence;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public CharacterSound(Guid characterId, int sequence, float x, float y, float z)
        {
            // A bad value in any field throws FormatException, so Decode reports bad content the
            // same way it reports a bad size. A default(CharacterSound) skips this check and has
            // an empty id and sequence 0.
            if (characterId == Guid.Empty || sequence < 1 || !Finite(x) || !Finite(y) || !Finite(z))
                throw new FormatException("Invalid character sound.");
            CharacterId = characterId;
            Sequence = sequence;
            X = x;
            Y = y;
            Z = z;
        }

        public byte[] Encode()
        {
            using (var source = new MemoryStream(32))
            using (var writer = new BinaryWriter(source))
            {
                // Writes 16 bytes of Guid, then 4 bytes of int and 3 × 4 bytes of float, which
                // gives the 32 bytes Decode requires.
                writer.Write(CharacterId.ToByteArray());
                writer.Write(Sequence);
                writer.Write(X);
                writer.Write(Y);
                writer.Write(Z);
                return source.ToArray();
            }
        }

        public static CharacterSound Decode(byte[] payload)
        {
            // The length must be exact; a payload with trailing bytes is rejected rather than
            // partly read.
            if (payload == null || payload.Length != 32) throw new FormatException("Invalid character sound size.");
            using (var source = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(source))
                return new CharacterSound(new Guid(reader.ReadBytes(16)), reader.ReadInt32(),
                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private static bool Finite(float value)
        {
            // Finite here means neither NaN nor either infinity.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>Keeps the Send card's typed username and outbound /give id in one newline-free frame.</summary>
    public static class ChatRequestIdentity
    {
        /// <summary>
        /// Returns the message unchanged unless it is a /give command whose last
        /// whitespace-separated token is not a GUID. In that case it returns the trimmed message
        /// with a space and a new hyphenated GUID added. A leading "senderName: " prefix is skipped
        /// only for the test; the returned text keeps it.
        /// </summary>
        public static string PrepareGive(string message, string senderName)
        {
            if (message == null) throw new ArgumentNullException("message");
            string prefix = senderName + ": ";
            string body = message.StartsWith(prefix, StringComparison.Ordinal)
                ? message.Substring(prefix.Length).TrimStart()
                : message.TrimStart();
            // "/give" must be followed by whitespace. "/give" alone or "/giveaway" passes through
            // unchanged.
            if (!body.StartsWith("/give", StringComparison.OrdinalIgnoreCase) ||
                body.Length <= 5 || !char.IsWhiteSpace(body[5])) return message;
            string command = message.TrimEnd();
            // Walks back from the end to the start of the last token. For "/give   " the trim
            // leaves "/give", split reaches 0, the token "/give" is not a GUID, and the result is
            // "/give <guid>".
            int split = command.Length;
            while (split > 0 && !char.IsWhiteSpace(command[split - 1])) split--;
            // Guid.TryParse also accepts other GUID layouts, so an id already present in any of
            // them is kept.
            return Guid.TryParse(command.Substring(split), out _) ? message : command + " " + Guid.NewGuid().ToString("D");
        }
    }
    /// <summary>Per-session aggregate of the client's frame times, split by which mouse buttons were held,
    /// with worst-frame context and bounded text reports. Always reports each known class even as a zero,
    /// and spends at most a fixed number of keys on counters of the worst frame.</summary>
    public sealed class ClientFrameKpiWindow
    {
        public const int ButtonLeft = 1;
        public const int ButtonRight = 2;
        public const int ButtonMiddle = 4;
        public const int MaxTextChars = 1000;

        /// <summary>
        /// Frame times above 600000 ms (600 s) are counted as over-range and ignored.
        /// </summary>
        public const float MaxFrameMs = 600000f;

        /// <summary>
        /// Indexes into the per-class arrays and ClassNames, in the order the summary reports them.
        /// </summary>
        private const int None = 0, Left = 1, Middle = 2, Right = 3, Multi = 4, Unsampled = 5;
        private const int ClassCount = 6;
        private static readonly string[] ClassNames = new[] { "none", "L", "M", "R", "multi", "unsampled" };
        /// <summary>
        /// Only the first SampleCapacity valid frames are stored, so percentiles describe the start
        /// of the session once the buffer is full.
        /// </summary>
        private readonly float[] samples;
        private readonly string[] stateNames;
        private readonly string[] counterNames;
        private readonly long[] classFrames = new long[ClassCount];
        private readonly double[] classSum = new double[ClassCount];
        private readonly float[] classMax = new float[ClassCount];
        private readonly long[] classSlow = new long[ClassCount];
        /// <summary>
        /// A non-positive threshold becomes positive infinity, so no frame is ever counted as slow.
        /// </summary>
        private readonly float slowFrameMs;
        private int sampleCount;
        /// <summary>
        /// Appending clears this flag; Percentile sorts the stored part in place when the flag is
        /// off.
        /// </summary>
        private bool sorted;
        /// <summary>
        /// Set by SampleRunningFrame and read by each later RecordCompletedFrame. Recording a frame
        /// does not clear it, so the same mask applies until the next sample.
        /// </summary>
        private bool pendingKnown;
        private int pendingMask;
        private int pendingState;
        private bool worstKnown;
        private long worstFrameId;
        private int worstMask;
        private int worstState;
        private long invalidNonFinite;
        private long invalidNegative;
        private long invalidOverRange;

        /// <summary>
        /// The limit of 31 state names keeps 1 &lt;&lt; i a positive int for every bit
        /// FormatSpikeContext tests.
        /// </summary>
        public ClientFrameKpiWindow(string[] stateNames, string[] counterNames, int sampleCapacity = 20000, float slowFrameMs = 50f)
        {
            if (sampleCapacity <= 0) throw new ArgumentOutOfRangeException("sampleCapacity");
            // Bitset carries state flags up to bit 30.
            if (stateNames == null || stateNames.Length > 31) throw new ArgumentOutOfRangeException("stateNames");
            this.stateNames = stateNames;
            this.counterNames = counterNames ?? throw new ArgumentNullException("counterNames");
            this.samples = new float[sampleCapacity];
            // After RecordCompletedFrame returns true, the caller fills this array for the new
            // worst frame.
            this.WorstCounters = new double[counterNames.Length];
            this.slowFrameMs = slowFrameMs > 0f ? slowFrameMs : float.PositiveInfinity;
        }

        public int SampleCapacity { get { return this.samples.Length; } }
        public int SampleCount { get { return this.sampleCount; } }
        public long Frames { get; private set; }
        public long InvalidFrames { get { return this.invalidNonFinite + this.invalidNegative + this.invalidOverRange; } }
        public double SumMs { get; private set; }
        public float MaxMs { get; private set; }
        public bool HasWorst { get { return this.Frames > 0; } }
        public long WorstFrameId { get { return this.worstFrameId; } }
        public double[] WorstCounters { get; }
        public long ClassFrames(int heldClass) { return this.classFrames[heldClass]; }

        public void SampleRunningFrame(int heldMask, int stateFlags)
        {
            // Only the three button bits are kept. State flags are stored as given.
            this.pendingMask = heldMask & 7;
            this.pendingState = stateFlags;
            this.pendingKnown = true;
        }

        /// <summary>True when <paramref name="frameMs"/> is a finite, non-negative value at or
        /// below <see cref="MaxFrameMs"/>.</summary>
        public static bool IsValidFrameMs(float frameMs)
        {
            return !float.IsNaN(frameMs) && !float.IsInfinity(frameMs)
                && frameMs >= 0f && frameMs <= MaxFrameMs;
        }

        public bool RecordCompletedFrame(long frameId, float frameMs)
        {
            if (!IsValidFrameMs(frameMs))
            {
                // NaN and the infinities are checked first, so each invalid frame increments
                // exactly one counter.
                if (float.IsNaN(frameMs) || float.IsInfinity(frameMs)) invalidNonFinite++;
                else if (frameMs < 0f) invalidNegative++;
                else invalidOverRange++;
                return false;
            }
            Frames++;
            SumMs += frameMs;
            // Frames and SumMs count every valid frame, even after the sample buffer is full.
            if (this.sampleCount < this.samples.Length) { this.samples[this.sampleCount++] = frameMs; this.sorted = false; }
            // A frame with no captured mask goes to the unsampled class.
            if (!this.pendingKnown) this.Add(Unsampled, frameMs);
            else
            {
                if (this.pendingMask == 0) this.Add(None, frameMs);
                // Each held button adds the frame to its own class. A frame with L and R counts in
                // L, R and multi, so class counts can add up to more than Frames.
                if ((this.pendingMask & ButtonLeft) != 0) this.Add(Left, frameMs);
                if ((this.pendingMask & ButtonMiddle) != 0) this.Add(Middle, frameMs);
                if ((this.pendingMask & ButtonRight) != 0) this.Add(Right, frameMs);
                // At least two selected classes.
                int selectedClasses = this.pendingMask;
                // x & (x - 1) clears the lowest set bit; anything left means two or more buttons.
                // Mask 5 (L+M) leaves 4, so multi; mask 2 leaves 0.
                selectedClasses &= selectedClasses - 1;
                if (selectedClasses != 0) this.Add(Multi, frameMs);
            }
            // The first valid frame always becomes the worst, even at 0 ms. A tie keeps the
            // earlier frame. True is returned only when a new worst is recorded.
            if (this.Frames != 1 && frameMs <= this.MaxMs) return false;
            this.MaxMs = frameMs;
            this.worstFrameId = frameId;
            this.worstKnown = this.pendingKnown;
            this.worstMask = this.pendingMask;
            this.worstState = this.pendingState;
            // Counters from the old worst frame are cleared so that only the new frame's values
            // can be written.
            Array.Clear(this.WorstCounters, 0, this.WorstCounters.Length);
            return true;
        }

        private void Add(int heldClass, float frameMs)
        {
            this.classFrames[heldClass]++;
            this.classSum[heldClass] += frameMs;
            // classMax starts at 0, which works because every valid time is non-negative.
            if (frameMs > this.classMax[heldClass]) this.classMax[heldClass] = frameMs;
            if (frameMs >= this.slowFrameMs) this.classSlow[heldClass]++;
        }

        public void Reset()
        {
            this.Frames = 0;
            this.invalidNonFinite = 0;
            this.invalidNegative = 0;
            this.invalidOverRange = 0;
            this.SumMs = 0;
            this.MaxMs = 0;
            // The sample array itself is not cleared; new frames overwrite it from index 0.
            this.sampleCount = 0;
            this.sorted = false;
            Array.Clear(this.classFrames, 0, ClassCount);
            Array.Clear(this.classSum, 0, ClassCount);
            Array.Clear(this.classMax, 0, ClassCount);
            Array.Clear(this.classSlow, 0, ClassCount);
            Array.Clear(this.WorstCounters, 0, this.WorstCounters.Length);
            this.worstKnown = false;
            this.worstFrameId = 0;
            this.worstMask = 0;
            this.worstState = 0;
        }

        /// <summary>
        /// Nearest-rank percentile over the stored samples. With 10 samples and quantile 0.5,
        /// ceil(5) - 1 = index 4, the fifth smallest. Out-of-range quantiles are clamped to the
        /// minimum or the maximum.
        /// </summary>
        public float Percentile(double quantile)
        {
            if (this.sampleCount == 0) return 0f;
            if (!this.sorted)
            {
                Array.Sort(this.samples, 0, this.sampleCount);
                this.sorted = true;
            }
            int index = (int)Math.Ceiling(this.sampleCount * quantile) - 1;
            return this.samples[Math.Max(0, Math.Min(this.sampleCount - 1, index))];
        }

        public string FormatInputSummary()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder(320);
            // `invalid=` total plus its own nonFinite/negative/over-range breakdown.
            text.Append("frames=").Append(Frames.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(";invalid=").Append(InvalidFrames.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append('(').Append(invalidNonFinite.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('/')
                .Append(invalidNegative.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('/')
                .Append(invalidOverRange.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" nonFinite/negative/over").Append(F(MaxFrameMs)).Append("ms)")
                .Append(";pctSamples=").Append(this.sampleCount.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(";fmt=frames/meanMs/maxMs/slow")
                .Append(";slowMs=").Append(F(this.slowFrameMs))
                .Append(";overlap=L,M,R count every held frame;multi=2+ buttons;timing=prior frame state");
            // All six classes are written, even with zero frames. The mean falls back to 0 so an
            // empty class does not divide by zero.
            for (int i = 0; i < ClassCount; i++)
                text.Append(';').Append(ClassNames[i]).Append('=')
                    .Append(this.classFrames[i].ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('/')
                    .Append(F(this.classFrames[i] > 0 ? this.classSum[i] / this.classFrames[i] : 0)).Append('/')
                    .Append(F(this.classMax[i])).Append('/').Append(this.classSlow[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
            return Bound(text);
        }

        public string FormatSpikeContext(string extra = null)
        {
            // Returns an empty string until at least one valid frame has been recorded.
            if (this.Frames == 0) return "";
            System.Text.StringBuilder text = new System.Text.StringBuilder(MaxTextChars);
            text.Append("frameId=").Append(this.worstFrameId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(";frameMs=").Append(F(this.MaxMs)).Append(";held=");
            if (!this.worstKnown) text.Append("unsampled");
            else if (this.worstMask == 0) text.Append("none");
            else
            {
                if ((this.worstMask & ButtonLeft) != 0) text.Append('L');
                if ((this.worstMask & ButtonMiddle) != 0) text.Append('M');
                if ((this.worstMask & ButtonRight) != 0) text.Append('R');
            }
            text.Append(";state=");
            int stateStart = text.Length;
            // Only bits below stateNames.Length are read. An unsampled worst frame reports
            // "unsampled" rather than "none".
            if (this.worstKnown) for (int i = 0; i < this.stateNames.Length; i++) if ((this.worstState & (1 << i)) != 0)
                {
                    if (text.Length > stateStart) text.Append(',');
                    text.Append(this.stateNames[i]);
                }
            if (text.Length == stateStart) text.Append(this.worstKnown ? "none" : "unsampled");
            if (!string.IsNullOrEmpty(extra)) text.Append(';').Append(extra);
            int omitted = 0;
            for (int i = 0; i < this.counterNames.Length; i++)
            {
                double value = this.WorstCounters[i];
                // Zero observations carry no post-hoc signal and spend one of the
                // bounded keys: omit them, and count omissions instead (honest tail).
                if (value == 0.0 || double.IsNaN(value) || double.IsInfinity(value)) continue;
                string token = ";" + this.counterNames[i] + "=" + F(value);
                // Stopping at 984 characters leaves 16 for ";omitted=" and its count within the
                // 1000-character cap. If earlier text already passes 984, every counter is
                // omitted.
                if (text.Length + token.Length > 984) omitted++;
                else text.Append(token);
            }
            // One reserved key reports how many counters were withheld for space.
            if (omitted > 0) text.Append(";omitted=").Append(omitted.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return Bound(text);
        }

        /// <summary>Bounded stand-in for one optional evidence line that did not fit the wire budget: it
        /// reports that the line was withheld and its UTF-8 byte length, capped at six digits.</summary>
        public static string OmittedPlaceholder(int neededBytes)
        {
            // Clamping to 999999 keeps the count at six digits or fewer, so
            // OmittedPlaceholder(999999) is the longest placeholder possible.
            int capped = Math.Max(0, Math.Min(999999, neededBytes));
            return "omitted=payloadBudget;neededBytes=" + capped.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Appends every optional evidence line, one at a time in the order given, while the payload
        /// stays at or under <paramref name="maxBytes"/>, reserving room for the largest placeholder of every
        /// line not yet examined. A line that does not fit is replaced by its placeholder when that fits.</summary>
        /// <returns>How many supplied lines were withheld for budget reasons (0 = nothing withheld).</returns>
        public static int AppendOptionalLines(System.Text.StringBuilder payload, int maxBytes, string[] keys, string[] values)
        {
            if (keys == null || values == null || keys.Length != values.Length) throw new ArgumentException("keys and values must match");
            string[] optional = new string[keys.Length];
            int[] placeholder = new int[keys.Length];
            int unprocessed = 0;
            for (int i = 0; i < keys.Length; i++)
            {
                // CR and LF in values become spaces, so each value stays on its own line. Keys are
                // not changed.
                optional[i] = keys[i] + "=" + (values[i] ?? "").Replace('\n', ' ').Replace('\r', ' ') + "\n";
                // With "omitted=payloadBudget;neededBytes=999999" at 40 bytes, key "a" reserves 43
                // bytes: "a=", the 40, and the newline.
                placeholder[i] = System.Text.Encoding.UTF8.GetByteCount(keys[i] + "=" + OmittedPlaceholder(999999) + "\n");
                unprocessed += placeholder[i];
            }
            // Budgets count UTF-8 bytes, not characters, so non-ASCII text uses more of the
            // budget.
            int running = System.Text.Encoding.UTF8.GetByteCount(payload.ToString());
            int withheld = 0;
            for (int i = 0; i < keys.Length; i++)
            {
                unprocessed -= placeholder[i];
                int fullBytes = System.Text.Encoding.UTF8.GetByteCount(optional[i]);
                // A full line is added only if every later line's largest marker still fits after
                // it. When the starting payload plus all placeholders fits, each line comes out
                // either in full or as its marker.
                if (running + fullBytes + unprocessed <= maxBytes) { payload.Append(optional[i]); running += fullBytes; continue; }
                withheld++;
                string marker = keys[i] + "=" + OmittedPlaceholder(fullBytes) + "\n";
                int markerBytes = System.Text.Encoding.UTF8.GetByteCount(marker);
                // If even the marker does not fit, the line is dropped, but it still counts as
                // withheld.
                if (running + markerBytes <= maxBytes) { payload.Append(marker); running += markerBytes; }
            }
            return withheld;
        }

        private static string Bound(System.Text.StringBuilder text)
        {
            const string marker = ";truncated=1";
            if (text.Length <= MaxTextChars) return text.ToString();
            // The result is cut to 988 characters and the 12-character marker is added, giving
            // exactly 1000. The limit counts UTF-16 characters, not bytes.
            return text.ToString(0, MaxTextChars - marker.Length) + marker;
        }
        /// <summary>
        /// Shows at most two decimals without trailing zeros: 16.666 becomes "16.67" and 50 becomes
        /// "50".
        /// </summary>
        private static string F(double value) { return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
    }
}
