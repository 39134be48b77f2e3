using System.Net;
using CalbeFen.Launcher.Services;
using Xunit;

namespace CalbeFen.Launcher.Tests;

public class AuthApiTests
{
    private static AuthApi Answering(Answers answers) => new("http://127.0.0.1:5080/", new HttpClient(answers));

    private static AuthApi Answering(HttpStatusCode code, string body = "") =>
        Answering(new Answers(_ => new HttpResponseMessage(code) { Content = new StringContent(body) }));

    [Fact]
    public async Task Login_hands_back_the_token()
    {
        var answers = new Answers(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"token":"t-1"}""") });

        Assert.Equal("t-1", await Answering(answers).LoginAsync("ana", "clave"));
        Assert.Equal(["POST http://127.0.0.1:5080/account/login"], answers.Asked);
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "", typeof(AuthFailedException))]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"email_not_verified"}""", typeof(EmailNotVerifiedException))]
    [InlineData(HttpStatusCode.TooManyRequests, "", typeof(TooManyAttemptsException))]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"banned"}""", typeof(HttpRequestException))]
    [InlineData(HttpStatusCode.InternalServerError, "", typeof(HttpRequestException))]
    [InlineData(HttpStatusCode.OK, "{}", typeof(HttpRequestException))]
    public async Task Login_refusals_become_their_exceptions(HttpStatusCode code, string body, Type expected)
    {
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Answering(code, body).LoginAsync("ana", "clave"));
        Assert.IsType(expected, error);
    }

    [Fact]
    public async Task No_answer_says_the_server_cannot_be_reached()
    {
        var api = Answering(new Answers(_ => throw new HttpRequestException("caído")));

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync("ana", "clave"));
        Assert.Contains("No se puede conectar", error.Message);
        Assert.False(await api.StatusAsync());
        Assert.False(await Answering(HttpStatusCode.ServiceUnavailable).StatusAsync());
        Assert.True(await Answering(HttpStatusCode.OK).StatusAsync());
    }

    [Fact]
    public async Task Desk_and_coupons_carry_the_token()
    {
        var answers = new Answers(request => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(request.Headers.Authorization?.ToString() != "Bearer t-1" ? "" :
                request.RequestUri!.AbsolutePath == "/account/desk"
                    ? """{"name":"Ana","britezoTon":1500,"role":"Jugador","characters":[{"name":"Alba","level":40,"heroLevel":2,"jobLevel":12,"className":"Maga"}]}"""
                    : """{"ok":false,"reason":"expired","britezoTon":1500,"added":0}""")
        });
        var api = Answering(answers);

        var desk = await api.DeskAsync("t-1");
        var coupon = await api.RedeemAsync("t-1", "VIEJO");

        Assert.Equal(1500, desk.BritezoTon);
        Assert.Equal(new LauncherCharacter("Alba", 40, 2, 12, "Maga"), Assert.Single(desk.Characters));
        Assert.Equal(new CouponAnswer(false, "expired", 1500, 0, null), coupon);
        Assert.Equal("POST http://127.0.0.1:5080/account/coupon", answers.Asked[1]);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.DeskAsync("otro"));
    }
}
