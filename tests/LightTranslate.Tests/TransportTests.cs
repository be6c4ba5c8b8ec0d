/*
 * Swaps CloudTransport.HandlerFactory for an in-memory handler for each test and restores it on
 * Dispose. Every HTTP call then records its body and answers with the next queued reply. The tests
 * cover caching of identical payloads, request ids across a 409 and other failures, and
 * Engine.Translate's length and answer checks. The last test restores the real handler and talks
 * to the service.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LightTranslate;
using Xunit;

// CloudTransport through its handler factory, and Engine against the service stand-in.
public class TransportTests : IDisposable
{
    /// <summary>
    /// A reply starting with 4 or 5 is a three-digit status followed by the body, so "409{...}"
    /// becomes status 409 with body "{...}". Each request body, or "" when there is none, is
    /// appended to the shared list so tests can count calls and read the ids sent.
    /// </summary>
    class Fake : HttpMessageHandler
    {
        readonly Func<HttpStatusCode, string> reply; readonly List<string> bodies;
        public Fake(List<string> bodies, Func<HttpStatusCode, string> reply) { this.bodies = bodies; this.reply = reply; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            bodies.Add(request.Content == null ? "" : await request.Content.ReadAsStringAsync());
            var status = HttpStatusCode.OK; string body = reply(status);
            if (body.StartsWith("4") || body.StartsWith("5")) { status = (HttpStatusCode)int.Parse(body.Substring(0, 3)); body = body.Substring(3); }
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8) };
        }
    }
    readonly Func<HttpMessageHandler> real = CloudTransport.HandlerFactory;
    readonly List<string> bodies = new List<string>();
    readonly Queue<string> replies = new Queue<string>();
    /// <summary>
    /// xunit builds a new instance per test, so the queue starts empty each time. An unexpected
    /// request makes Dequeue throw.
    /// </summary>
    public TransportTests() { CloudTransport.HandlerFactory = () => new Fake(bodies, s => replies.Dequeue()); }
    public void Dispose() { CloudTransport.HandlerFactory = real; }

    static Config Consenting() { var c = Support.Fresh(); c.SetToken("token"); c.UploadConsent = true; return c; }
    static string Id(string body) { return Regex.Match(body, "\"id\":\"(\\w+)\"").Groups[1].Value; }
    static Exception Failure(Task task) { return Assert.ThrowsAny<Exception>(() => task.GetAwaiter().GetResult()); }

    [Fact]
    public void RepeatedPayloadIsAnsweredFromTheCache()
    {
        var config = Consenting();
        replies.Enqueue("{\"x\":1}");
        var payload = new Dictionary<string, object> { { "kind", "translate" } };
        Assert.Equal("{\"x\":1}", CloudTransport.Call(config, payload, CancellationToken.None).Result);
        Assert.Equal("{\"x\":1}", CloudTransport.Call(config, payload, CancellationToken.None).Result);
        // Only one request reaches the handler, because the second call is served from
        // CloudTransport.Cache. The caller's dictionary is left without an id.
        Assert.Single(bodies);
        Assert.False(payload.ContainsKey("id"));
    }

    [Fact]
    public void A409KeepsTheRequestIdAndOtherErrorsDropIt()
    {
        var config = Consenting();
        var payload = new Dictionary<string, object> { { "kind", "translate" }, { "source", "409" } };
        replies.Enqueue("409{\"error\":\"请求处理中\"}");
        replies.Enqueue("500oops");
        replies.Enqueue("{}");
        Assert.Equal(409, ((CloudTransport.ServiceError)Failure(CloudTransport.Call(config, payload, CancellationToken.None))).Status);
        Assert.Equal("轻译服务暂时无法连接，请稍后重试。", Failure(CloudTransport.Call(config, payload, CancellationToken.None)).Message);
        CloudTransport.Call(config, payload, CancellationToken.None).Wait();
        // The retry after the 409 reuses the first id, while the call after the 500 carries a new
        // one.
        Assert.Equal(Id(bodies[0]), Id(bodies[1]));
        Assert.NotEqual(Id(bodies[1]), Id(bodies[2]));
    }

    [Fact]
    public void TranslateChecksLengthAndACompleteAnswer()
    {
        var config = Consenting();
        foreach (var text in new[] { " ", new string('a', 1001) })
            Assert.Equal("每次请选择 1–1,000 个原文字符。", Failure(Engine.Translate(config, new Selection { Text = text, Context = "" }, CancellationToken.None)).Message);
        replies.Enqueue("{\"translation\":\"猫\"}");
        Assert.Equal("服务未返回完整译文，请重试。", Failure(Engine.Translate(config, new Selection { Text = "cat", Context = "" }, CancellationToken.None)).Message);
        // Neither bad length sends a request, so the one body recorded is the cat request. Its
        // reply holds only a translation and is rejected as incomplete.
        Assert.Single(bodies);
    }

    [Fact]
    public void ServiceTranslatesThenMatchesAWordAndNamesAnUnknownToken()
    {
        // Disposing early restores the real handler, so this test reaches the service through an
        // account from Support.
        Dispose();
        var config = Support.Account();
        string source = "the tangential component is continuous";
        var answer = Task.Run(() => Engine.Translate(config, new Selection { Text = source, Context = source }, CancellationToken.None)).Result;
        Assert.Equal("the切向分量是连续", answer.translation);
        var span = Task.Run(() => Engine.MatchEnglish(config, source, answer.translation, source.IndexOf("continuous"), 4, CancellationToken.None, source)).Result;
        Assert.Equal("连续", answer.translation.Substring(span.T, span.TL));
        var stranger = new Config(); stranger.SetToken("unknown"); stranger.UploadConsent = true;
        Assert.Equal("账号凭据已失效，请在设置中重新连接。", Failure(CloudTransport.Http(stranger, "/api/app/me", null, CancellationToken.None)).Message);
    }
}
