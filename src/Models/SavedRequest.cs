namespace FensaTia.Models;

/// <summary>저장한 요청 하나. rest-requests.json 과 임시 보관본에 그대로 쓰인다.</summary>
public sealed class SavedRequest
{
    public string Name { get; set; } = "";
    public string Method { get; set; } = "GET";
    public string Url { get; set; } = "";
    public List<KeyValueRow> Headers { get; set; } = [];
    public List<KeyValueRow> Params { get; set; } = [];
    public string Body { get; set; } = "";
}
