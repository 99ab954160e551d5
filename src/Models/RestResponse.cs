namespace FensaTia.Models;

/// <summary>받은 응답. Bytes 는 압축을 푼 뒤의 본문 크기다.</summary>
public sealed record RestResponse(int StatusCode, string Reason, long ElapsedMs, long Bytes, string Body);
