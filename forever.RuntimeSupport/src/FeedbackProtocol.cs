/*
 * Defines the wire messages for submitting player feedback, acknowledging storage and paging a
 * feedback history, each carried as UTF-8 JSON with size caps. Submissions and history messages
 * are validated both before encoding and after decoding, so sender and receiver enforce the same
 * rules. Their decoders reject invalid UTF-8, unknown properties and nesting deeper than 8 levels.
 * Storage results are decoded with lighter checks. Hash gives a SHA-256 hex digest of the encoded
 * submission.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace forever.RuntimeSupport;

/// <summary>
/// A screenshot is mandatory, because Validate rejects the empty default when it decodes to fewer
/// than 4 bytes.
/// </summary>
public sealed class FeedbackSubmission
{
    public Guid Id { get; set; }
    public string Category { get; set; } = "Bug";
    public string SubmittedClientVersion { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Description { get; set; } = "";
    public string SystemInfo { get; set; } = "";
    public string ScreenshotBase64 { get; set; } = "";
}

public sealed class FeedbackResult
{
    public Guid Id { get; set; }
    public bool Stored { get; set; }
    public string Error { get; set; } = "";
}

public sealed class FeedbackHistoryRequest
{
    public Guid RequestId { get; set; }
    public int Offset { get; set; }
}

public sealed class FeedbackHistoryItem
{
    public Guid Id { get; set; }
    public string Subject { get; set; } = "";
    public string Category { get; set; } = "";
    public string Status { get; set; } = "";
    public string ImplementationStatus { get; set; } = "";
    public DateTime ReportedAt { get; set; }
    public string PlannedVersion { get; set; } = "";
    public string ReleasedVersion { get; set; } = "";
    public string SubmittedClientVersion { get; set; } = "";
}

public sealed class FeedbackHistoryResponse
{
    public Guid RequestId { get; set; }
    public int Offset { get; set; }
    public System.Collections.Generic.List<FeedbackHistoryItem> Items { get; set; } = new();
    public bool HasMore { get; set; }
    public string Error { get; set; } = "";
}

public static class FeedbackProtocol
{
    public static readonly string[] Categories = {"Bug","Feature","Improvement","Other"};
    public static readonly string[] Statuses = {"New","Accepted","Later","Rejected","Done"};
    public static readonly string[] ImplementationStatuses = { "NotStarted", "InDevelopment", "ReadyForTest", "Returned", "Completed" };
    public const int MaxSubject = 150, MaxDescription = 12000, MaxSystemInfo = 16000;
    public const int MaxScreenshotBytes = 262144;
    public const int MaxPayloadBytes = 524288;
    public const int HistoryPageSize = 20;
    /// <summary>
    /// 980 is 49 × 20, the start of the last allowed page, so history reaches at most 50 pages of
    /// 20 items.
    /// </summary>
    public const int MaxHistoryOffset = 980;
    public const int MaxHistoryBytes = 32768;

    /// <summary>
    /// For example, offset 40 passes, while 30 fails as not a multiple of 20 and 1000 fails as over
    /// the limit.
    /// </summary>
    public static void ValidateHistoryRequest(FeedbackHistoryRequest? r){ if(r==null||r.RequestId==Guid.Empty||r.Offset<0||r.Offset>MaxHistoryOffset||r.Offset%HistoryPageSize!=0)throw new InvalidDataException("Invalid feedback history request."); }
    public static byte[] EncodeHistoryRequest(FeedbackHistoryRequest r){ ValidateHistoryRequest(r); return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r)); }
    public static FeedbackHistoryRequest DecodeHistoryRequest(byte[] bytes){ var r=DecodeHistory<FeedbackHistoryRequest>(bytes,256); ValidateHistoryRequest(r); return r; }
    /// <summary>
    /// The UTF-8 decoder is built to throw on invalid byte sequences instead of substituting
    /// characters.
    /// </summary>
    private static T DecodeHistory<T>(byte[] bytes,int limit) where T:class { if(bytes==null||bytes.Length==0||bytes.Length>limit) throw new InvalidDataException("Invalid feedback history size."); return JsonConvert.DeserializeObject<T>(new UTF8Encoding(false,true).GetString(bytes),new JsonSerializerSettings{MaxDepth=8,MissingMemberHandling=MissingMemberHandling.Error}) ?? throw new InvalidDataException("Empty feedback history."); }
    private static void ValidateHistory(FeedbackHistoryResponse r)
    {
        // The response must echo a request that would itself be valid, so its RequestId and Offset
        // follow the same rules.
        ValidateHistoryRequest(new FeedbackHistoryRequest{RequestId=r.RequestId,Offset=r.Offset});
        // A page has at most 20 items. HasMore is allowed only on a full page that is not the last
        // allowed offset. A page that carries an error has no items and no HasMore.
        if(r.Items==null||r.Items.Count>HistoryPageSize||(r.HasMore&&(r.Offset==MaxHistoryOffset||r.Items.Count!=HistoryPageSize))||(!string.IsNullOrEmpty(r.Error)&&(r.Items.Count!=0||r.HasMore)))throw new InvalidDataException("Invalid feedback history page.");
        Text(r.Error,40,false);
        // Subject is required, while the three version strings are optional and capped at 30
        // characters.
        foreach(var i in r.Items){ if(i==null||i.Id==Guid.Empty||!Categories.Contains(i.Category)||!Statuses.Contains(i.Status)||!ImplementationStatuses.Contains(i.ImplementationStatus))throw new InvalidDataException("Invalid feedback history item."); Text(i.Subject,MaxSubject,true);Text(i.PlannedVersion,30,false);Text(i.ReleasedVersion,30,false);Text(i.SubmittedClientVersion,30,false); }
        // Item ids must be unique within a page.
        if(r.Items.Select(i=>i.Id).Distinct().Count()!=r.Items.Count)throw new InvalidDataException("Duplicate feedback history item.");
    }
    /// <summary>
    /// The size is checked after serialization, so a page that passes validation can still be
    /// rejected when it exceeds 32 KiB.
    /// </summary>
    public static byte[] EncodeHistoryResponse(FeedbackHistoryResponse r){ ValidateHistory(r); var b=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r)); if(b.Length>MaxHistoryBytes)throw new InvalidDataException("Feedback history is too large."); return b; }
    public static FeedbackHistoryResponse DecodeHistoryResponse(byte[] bytes){ var r=DecodeHistory<FeedbackHistoryResponse>(bytes,MaxHistoryBytes); ValidateHistory(r); return r; }

    public static byte[] Encode(FeedbackSubmission s)
    {
        Validate(s);
        byte[] value = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(s));
        if (value.Length > MaxPayloadBytes) throw new InvalidDataException("Feedback payload is too large.");
        return value;
    }

    public static FeedbackSubmission Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0 || bytes.Length > MaxPayloadBytes)
            throw new InvalidDataException("Invalid feedback payload size.");
        var settings=new JsonSerializerSettings{MaxDepth=8,MissingMemberHandling=MissingMemberHandling.Error};
        // Unknown JSON properties cause a JsonSerializationException, which is not wrapped here.
        var s=JsonConvert.DeserializeObject<FeedbackSubmission>(new UTF8Encoding(false,true).GetString(bytes),settings);
        if(s==null)throw new InvalidDataException("Empty feedback.");
        Validate(s);return s;
    }

    public static void Validate(FeedbackSubmission s)
    {
        if(s.Id==Guid.Empty)throw new InvalidDataException("Feedback id is required.");
        if(!Categories.Contains(s.Category,StringComparer.Ordinal))throw new InvalidDataException("Invalid feedback category.");
        // Client version, subject and description are required. System info may be empty.
        Text(s.SubmittedClientVersion,30,true);Text(s.Subject,MaxSubject,true);Text(s.Description,MaxDescription,true);Text(s.SystemInfo,MaxSystemInfo,false);
        // 349528 is the Base64 length of 262144 bytes: ceil(262144 / 3) × 4. The string is checked
        // before decoding so oversized input is never decoded.
        if(s.ScreenshotBase64==null||s.ScreenshotBase64.Length>349528)throw new InvalidDataException("Screenshot is too large.");
        byte[] jpg;
        try{jpg=Convert.FromBase64String(s.ScreenshotBase64);}
        catch(FormatException e){throw new InvalidDataException("Invalid screenshot encoding.",e);}
        // Only the JPEG start marker FF D8 and end marker FF D9 are checked, so the smallest
        // accepted image is 4 bytes.
        if(jpg.Length<4||jpg.Length>MaxScreenshotBytes||jpg[0]!=0xFF||jpg[1]!=0xD8||jpg[^2]!=0xFF||jpg[^1]!=0xD9)throw new InvalidDataException("A bounded JPEG screenshot is required.");
    }
    private static void Text(string value,int max,bool required)
    {
        // Null is always rejected, and whitespace-only text is rejected when required. Control
        // characters other than newline, carriage return and tab are also rejected.
        if(value==null||value.Length>max||(required&&string.IsNullOrWhiteSpace(value))||value.Any(c=>char.IsControl(c)&&c!='\n'&&c!='\r'&&c!='\t'))throw new InvalidDataException("Invalid feedback text.");
    }

    public static string Hash(FeedbackSubmission s)
    {using var h=SHA256.Create(); return string.Concat(h.ComputeHash(Encode(s)).Select(b=>b.ToString("x2")));}

    /// <summary>
    /// Results are encoded without any validation.
    /// </summary>
    public static byte[] EncodeResult(FeedbackResult result) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
    public static FeedbackResult DecodeResult(byte[] bytes)
    {
        if(bytes==null||bytes.Length==0||bytes.Length>2048)throw new InvalidDataException("Invalid feedback response.");
        // This decoder replaces invalid UTF-8 instead of throwing and does not reject unknown
        // properties.
        var r=JsonConvert.DeserializeObject<FeedbackResult>(Encoding.UTF8.GetString(bytes),new JsonSerializerSettings{MaxDepth=4}) ?? throw new InvalidDataException("Empty feedback response.");
        // Only a positive acknowledgement is checked: it must carry an id and no error. Non-stored
        // results are returned unchecked.
        if(r.Stored&&(r.Id==Guid.Empty||!string.IsNullOrEmpty(r.Error)))throw new InvalidDataException("Invalid storage acknowledgement.");
        return r;
    }
}
