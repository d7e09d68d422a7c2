/*
 * Reads a JSON catalog of animation libraries and their clips, checks it, and flattens it into a
 * sorted list of clip entries for a preview browser. Parse deserializes the catalog and runs
 * Validate. Entries expects a validated catalog, because it reads every library's Clips without
 * null checks. The static helpers then work on that list: Filter narrows it by text, MoveSelection
 * steps a wrapping index through it, and Advance moves a playback time through the chosen clip
 * using its Length and Loop.
 */
using System.Linq;

using Newtonsoft.Json;

namespace forever.RuntimeSupport
{
    /// <summary>
    /// Length is the playback duration that Advance steps through; Validate requires it to be
    /// finite and greater than zero.
    /// </summary>
    public sealed class AnimationPreviewClip
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("length")]
        public float Length { get; set; }

        [JsonProperty("loop")]
        public bool Loop { get; set; }
    }

    public sealed class AnimationPreviewLibrary
    {
        [JsonProperty("key")]
        public string Key { get; set; } = "";

        [JsonProperty("title")]
        public string Title { get; set; } = "";

        [JsonProperty("license")]
        public string License { get; set; } = "";

        [JsonProperty("archiveSha256")]
        public string ArchiveSha256 { get; set; } = "";

        [JsonProperty("controller")]
        public string Controller { get; set; } = "";

        [JsonProperty("clips")]
        public System.Collections.Generic.List<AnimationPreviewClip> Clips { get; set; } =
            new System.Collections.Generic.List<AnimationPreviewClip>();
    }

    /// <summary>
    /// The clip's name, length and loop flag are copied out at construction, so reassigning those
    /// properties on the clip later does not change the entry; clip must not be null.
    /// </summary>
    public readonly struct AnimationPreviewEntry
    {
        public AnimationPreviewEntry(string library, string libraryTitle, string controller,
            AnimationPreviewClip clip)
        {
            Library = library;
            LibraryTitle = libraryTitle;
            Controller = controller;
            Clip = clip.Name;
            Length = clip.Length;
            Loop = clip.Loop;
        }

        public string Library { get; }
        public string LibraryTitle { get; }
        public string Controller { get; }
        public string Clip { get; }
        public float Length { get; }
        public bool Loop { get; }
        /// <summary>
        /// For example, title "Basics" and clip "Idle" give "Basics · Idle".
        /// </summary>
        public string Label => LibraryTitle + " · " + Clip;
    }

    public sealed class AnimationPreviewCatalog
    {
        public const string BundleName = "animations_ual";
        public const string AssetPath =
            "assets/thirdparty/quaternius/animationcatalog.json";
        public const string ControllerPrefix = "assets/thirdparty/quaternius/";
        /// <summary>
        /// Validate accepts only this exact version, and new instances start at it, so a freshly
        /// built catalog passes the version check.
        /// </summary>
        public const int CurrentVersion = 1;
        public const int MaxClipNameLength = 128;
        private const int MaxLibraries = 16;
        private const int MaxClipsPerLibrary = 512;

        [JsonProperty("version")]
        public int Version { get; set; } = CurrentVersion;

        [JsonProperty("libraries")]
        public System.Collections.Generic.List<AnimationPreviewLibrary> Libraries { get; set; } =
            new System.Collections.Generic.List<AnimationPreviewLibrary>();

        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);

        /// <summary>
        /// A null json is read as an empty string, and a null deserialization result is reported as
        /// an empty catalog rather than returned. JSON errors are rethrown as FormatException with
        /// the original as the inner exception, so callers handle one exception type.
        /// </summary>
        public static AnimationPreviewCatalog Parse(string json)
        {
            AnimationPreviewCatalog catalog;
            try
            {
                catalog = JsonConvert.DeserializeObject<AnimationPreviewCatalog>(json ?? "");
            }
            catch (JsonException exception)
            {
                throw new System.FormatException(
                    "Animation catalog is not valid JSON: " + exception.Message, exception);
            }

            if (catalog == null)
            {
                throw new System.FormatException("Animation catalog is empty.");
            }

            catalog.Validate();
            return catalog;
        }

        /// <summary>
        /// Throws FormatException at the first broken rule. Properties missing from the JSON keep
        /// their initializer values: a missing version passes as CurrentVersion, while a missing
        /// title stays "" and fails.
        /// </summary>
        public void Validate()
        {
            if (Version != CurrentVersion)
            {
                throw new System.FormatException(
                    "Unsupported animation catalog version " + Version + ".");
            }

            if (Libraries == null || Libraries.Count == 0 || Libraries.Count > MaxLibraries)
            {
                throw new System.FormatException(
                    "Animation catalog must list 1.." + MaxLibraries + " libraries.");
            }

            var libraryKeys = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.Ordinal);
            foreach (var library in Libraries)
            {
                // The null check must come before reading Key, and HashSet.Add returns false on a
                // second occurrence, which is how duplicate keys are caught.
                if (library == null || !IsKey(library.Key) || !libraryKeys.Add(library.Key))
                {
                    throw new System.FormatException("Invalid or duplicate animation library key.");
                }

                if (string.IsNullOrWhiteSpace(library.Title))
                {
                    throw new System.FormatException(
                        "Library '" + library.Key + "' has no title.");
                }

                if (string.IsNullOrWhiteSpace(library.License))
                {
                    throw new System.FormatException(
                        "Library '" + library.Key + "' has no license.");
                }

                if (!IsControllerPath(library.Controller))
                {
                    throw new System.FormatException(
                        "Library '" + library.Key +
                        "' controller must be a .controller under " + ControllerPrefix + ".");
                }

                if (library.Clips == null || library.Clips.Count == 0 ||
                    library.Clips.Count > MaxClipsPerLibrary)
                {
                    throw new System.FormatException(
                        "Library '" + library.Key + "' must list 1.." + MaxClipsPerLibrary +
                        " clips.");
                }

                // Clip names only need to be unique within one library, and the comparison is
                // ordinal, so "Idle" and "idle" may both appear.
                var clipNames = new System.Collections.Generic.HashSet<string>(
                    System.StringComparer.Ordinal);
                foreach (var clip in library.Clips)
                {
                    if (clip == null || string.IsNullOrWhiteSpace(clip.Name) ||
                        clip.Name.Length > MaxClipNameLength || !clipNames.Add(clip.Name))
                    {
                        throw new System.FormatException(
                            "Library '" + library.Key +
                            "' has an empty, too long or duplicate clip name.");
                    }

                    // Comparisons with NaN are always false, so NaN would get past the <= 0 test;
                    // it is rejected explicitly here.
                    if (float.IsNaN(clip.Length) || float.IsInfinity(clip.Length) || clip.Length <= 0f)
                    {
                        throw new System.FormatException(
                            "Clip '" + library.Key + "/" + clip.Name +
                            "' needs a finite positive length.");
                    }
                }
            }
        }

        /// <summary>
        /// Libraries keep their list order through their index. Within a library, clips sort
        /// case-insensitively, and ties are broken ordinally so the order is fixed. For example,
        /// "walk", "idle" and "Idle" come out as "Idle", "idle", "walk", because 'I' sorts before
        /// 'i' ordinally.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<AnimationPreviewEntry> Entries() =>
            Libraries
                .SelectMany((library, index) => library.Clips.Select(clip =>
                    (order: index, entry: new AnimationPreviewEntry(
                        library.Key, library.Title, library.Controller, clip))))
                .OrderBy(x => x.order)
                .ThenBy(x => x.entry.Clip, System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.entry.Clip, System.StringComparer.Ordinal)
                .Select(x => x.entry)
                .ToList();

        /// <summary>
        /// Like Entries, this assumes Validate has run, because a null Clips list would throw.
        /// </summary>
        public int ClipCount => Libraries.Sum(l => l.Clips.Count);

        /// <summary>
        /// Underscores, hyphens and spaces are removed before a lowercase compare, so "T-Pose"
        /// becomes "tpose" and "Rest_Pose" becomes "restpose". A null name becomes "" and returns
        /// false.
        /// </summary>
        public static bool IsKnownPose(string name)
        {
            var normalized = (name ?? "").Replace("_", "").Replace("-", "").Replace(" ", "")
                .ToLowerInvariant();
            return normalized == "restpose" || normalized == "bindpose" ||
                   normalized == "tpose" || normalized == "apose";
        }

        /// <summary>
        /// A blank filter returns the same list instance; any other filter returns a new list. The
        /// filter is trimmed and matched as a case-insensitive substring of the clip, library key
        /// or title, so "  run " matches a clip named "Run_Fast".
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<AnimationPreviewEntry> Filter(
            System.Collections.Generic.IReadOnlyList<AnimationPreviewEntry> entries,
            string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return entries;
            }

            var needle = filter.Trim();
            return entries.Where(e => Contains(e.Clip, needle) || Contains(e.Library, needle) ||
                                      Contains(e.LibraryTitle, needle)).ToList();
        }

        /// <summary>
        /// With no items the result is -1. An out-of-range current value, such as -1 for no
        /// selection, jumps to the last item when moving backward and to the first otherwise. The
        /// C# % operator keeps the sign of the left side, so a negative result is shifted up by
        /// count: current 0, delta -1, count 5 gives -1, then 4.
        /// </summary>
        public static int MoveSelection(int current, int delta, int count)
        {
            if (count <= 0)
            {
                return -1;
            }

            if (current < 0 || current >= count)
            {
                return delta < 0 ? count - 1 : 0;
            }

            var next = (current + delta) % count;
            return next < 0 ? next + count : next;
        }

        /// <summary>
        /// A length that is zero, negative, NaN or infinite gives time 0, and finished is true
        /// unless the clip loops. A negative or non-finite time or delta is clamped to 0, so
        /// playback never runs backward. Looping wraps the time: 1.5 + 0.7 with length 2 gives
        /// about 0.2. Without looping, the time stops at the length and sets finished: the same
        /// numbers return 2 with finished true.
        /// </summary>
        public static float Advance(float time, float delta, float length, bool loop,
            out bool finished)
        {
            finished = false;
            // Written as !(length > 0f) so that NaN, for which every comparison is false, also
            // takes this branch.
            if (!(length > 0f) || float.IsInfinity(length))
            {
                finished = !loop;
                return 0f;
            }

            if (float.IsNaN(time) || float.IsInfinity(time) || time < 0f)
            {
                time = 0f;
            }

            if (float.IsNaN(delta) || float.IsInfinity(delta) || delta < 0f)
            {
                delta = 0f;
            }

            var next = time + delta;
            if (loop)
            {
                return next % length;
            }

            if (next >= length)
            {
                finished = true;
                return length;
            }

            return next;
        }

        /// <summary>
        /// Accepts 1 to 32 characters drawn only from ASCII a–z, 0–9 and underscore, so "ual_basic"
        /// passes and "UAL" or "a-b" fail.
        /// </summary>
        public static bool IsKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length > 32)
            {
                return false;
            }

            foreach (var character in key)
            {
                if (!((character >= 'a' && character <= 'z') ||
                      (character >= '0' && character <= '9') || character == '_'))
                {
                    return false;
                }
            }

            return true;
        }

        // Catalog-relative controller path: no escaping segments, no backslashes,
        // lowercase only.
        public static bool IsControllerPath(string path)
        {
            // The ".." test is a plain substring check, so it also rejects names such as
            // "a..b.controller". The prefix and suffix checks are ordinal, which together with the
            // lowercase rule means "Assets/…" cannot match.
            return !string.IsNullOrEmpty(path) && path.Length <= 200 &&
                   path == path.ToLowerInvariant() &&
                   path.StartsWith(ControllerPrefix, System.StringComparison.Ordinal) &&
                   path.EndsWith(".controller", System.StringComparison.Ordinal) &&
                   !path.Contains("..") && !path.Contains("\\");
        }

        /// <summary>
        /// Case-insensitive ordinal substring test; text must not be null, which validated entries
        /// ensure for the key, title and clip name.
        /// </summary>
        private static bool Contains(string text, string needle) =>
            text.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
