using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolvoVel.Tests
{
    /// <summary>
    /// Sign-in, server list, captcha and sign-up through AuthClient's own code (and sign-up also through the
    /// dialog), against a handler that decrypts the param field with the test key the way the account service does.
    /// </summary>
    public class AccountServiceTests
    {
        private static readonly RSA Key = CreateKey();

        private static RSA CreateKey()
        {
            var rsa = RSA.Create();
            rsa.KeySize = 2048;
            return rsa;
        }

        private static string Decimal(byte[] bigEndian) =>
            new BigInteger(Enumerable.Reverse(bigEndian).Concat(new byte[] { 0 }).ToArray()).ToString();

        private static LauncherConfig Config()
        {
            var p = Key.ExportParameters(false);
            return new LauncherConfig { ApiBaseUrl = "https://api.test", Rsa1PublicN = Decimal(p.Modulus), Rsa1PublicE = Decimal(p.Exponent) };
        }

        private sealed class Service : HttpMessageHandler
        {
            public readonly List<(string Path, JsonElement? Payload)> Seen = new();
            public Func<string, JsonElement?, HttpResponseMessage> Answer = (_, _) => new HttpResponseMessage(HttpStatusCode.NotFound);

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
            {
                JsonElement? payload = null;
                if (req.Content != null)
                {
                    string form = await req.Content.ReadAsStringAsync();
                    string param = Uri.UnescapeDataString(form.Substring("param=".Length).Replace('+', ' '));
                    byte[] all = Convert.FromBase64String(param);
                    int k = Key.KeySize / 8;
                    Assert.Equal(0, all.Length % k);
                    var plain = new MemoryStream();
                    for (int off = 0; off < all.Length; off += k)
                    {
                        byte[] block = Key.Decrypt(all.Skip(off).Take(k).ToArray(), RSAEncryptionPadding.Pkcs1);
                        plain.Write(block, 0, block.Length);
                    }
                    payload = JsonDocument.Parse(plain.ToArray()).RootElement.Clone();
                }
                Seen.Add((req.RequestUri.AbsolutePath, payload));
                return Answer(req.RequestUri.AbsolutePath, payload);
            }
        }

        private static HttpResponseMessage Json(HttpStatusCode code, string body) =>
            new HttpResponseMessage(code) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

        [Fact]
        public async Task LoginSendsTheEncryptedFormAndMapsTheAnswers()
        {
            var svc = new Service();
            var now = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var auth = new AuthClient(Config(), null, svc, () => now);

            svc.Answer = (_, p) => p.Value.GetProperty("password").GetString() == "đúng"
                ? Json(HttpStatusCode.OK, "{\"success\":true,\"data\":{\"playUrl\":\"https://play.test/?t=1\",\"token\":\"tk\",\"expiresIn\":60}}")
                : Json(HttpStatusCode.Unauthorized, "{\"success\":false,\"code\":\"login_failed\",\"message\":\"Đăng nhập thất bại\"}");
            var ok = await auth.LoginAsync("meo", "đúng", "12", "dev1");
            Assert.Equal(LoginStatus.Success, ok.Status);
            Assert.Equal("https://play.test/?t=1", ok.PlayUrl);
            var sent = svc.Seen.Last();
            Assert.Equal("/api/lite/login", sent.Path);
            Assert.Equal(12, sent.Payload.Value.GetProperty("serverid").GetInt32());
            Assert.Equal("dev1", sent.Payload.Value.GetProperty("deviceid").GetString());
            Assert.Equal(32, sent.Payload.Value.GetProperty("nonce").GetString().Length);

            var bad = await auth.LoginAsync("meo", "sai", "12", "dev1");
            Assert.Equal(LoginStatus.LoginFailed, bad.Status);
            Assert.Equal("Đăng nhập thất bại", bad.Message);

            // A 429 blocks the next login locally until Retry-After has passed on the clock.
            svc.Answer = (_, _) =>
            {
                var r = Json((HttpStatusCode)429, "{\"success\":false,\"code\":\"too_many_requests\"}");
                r.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(30));
                return r;
            };
            Assert.Equal(30, (await auth.LoginAsync("meo", "sai", "12", "dev1")).RetryAfterSeconds);
            int requests = svc.Seen.Count;
            now = now.AddSeconds(10.5);
            var blocked = await auth.LoginAsync("meo", "đúng", "12", "dev1");
            Assert.Equal(LoginStatus.RateLimited, blocked.Status);
            Assert.Equal(20, blocked.RetryAfterSeconds);
            Assert.Equal(requests, svc.Seen.Count);

            // A wrongly typed expiresIn keeps its zero default instead of failing the sign-in.
            now = now.AddSeconds(30);
            svc.Answer = (_, _) => Json(HttpStatusCode.OK, "{\"success\":true,\"data\":{\"playUrl\":\"https://play.test/?t=2\",\"expiresIn\":\"60\"}}");
            var late = await auth.LoginAsync("meo", "đúng", "12", "dev1");
            Assert.Equal((LoginStatus.Success, 0), (late.Status, late.ExpiresIn));
        }

        [Fact]
        public async Task ServerListSkipsBadEntriesAndRejectsABadBody()
        {
            var svc = new Service
            {
                Answer = (_, _) => Json(HttpStatusCode.OK,
                    "{\"success\":true,\"data\":{\"servers\":[{\"id\":1,\"name\":\"Gà Con 1\",\"status\":\"online\"},{\"name\":\"no id\"},{\"id\":7},\"x\"]}}")
            };
            using var auth = new AuthClient(Config(), null, svc);
            var list = await auth.GetServersAsync();
            Assert.Equal(new[] { "Gà Con 1", "7" }, list.Select(s => s.Name));
            Assert.True(list[0].IsOnline);
            Assert.False(list[1].IsOnline);

            svc.Answer = (_, _) => Json(HttpStatusCode.OK, "{\"success\":true,\"data\":{}}");
            await Assert.ThrowsAsync<LauncherApiException>(() => auth.GetServersAsync());
            svc.Answer = (_, _) => Json(HttpStatusCode.ServiceUnavailable, "");
            Assert.Equal("HTTP 503", (await Assert.ThrowsAsync<LauncherApiException>(() => auth.GetServersAsync())).Message);
        }

        [Fact]
        public async Task CaptchaAndARejectedSignUpCarryAFreshChallenge()
        {
            string png = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            var svc = new Service
            {
                Answer = (path, p) => path == "/api/lite/captcha"
                    ? Json(HttpStatusCode.OK, "{\"success\":true,\"data\":{\"enabled\":true,\"id\":\"c1\",\"image\":\"" + png + "\",\"expiresIn\":120}}")
                    : Json(HttpStatusCode.BadRequest, "{\"success\":false,\"code\":\"captcha_invalid\",\"field\":\"captcha\",\"message\":\"Mã sai\"," +
                           "\"captcha\":{\"id\":\"c2\",\"image\":\"" + png + "\",\"expiresIn\":120}}")
            };
            using var auth = new AuthClient(Config(), null, svc);
            var ch = await auth.GetCaptchaAsync();
            Assert.Equal(CaptchaFetchStatus.Ok, ch.Status);
            Assert.Equal("c1", ch.Challenge.Id);
            Assert.Equal(4, ch.Challenge.Image.Length);
            var answer = svc.Answer;
            svc.Answer = (_, _) => Json(HttpStatusCode.OK, "{\"success\":true,\"data\":{\"id\":\"c0\",\"image\":\"" + png + "\",\"expiresIn\":null}}");
            Assert.Equal(0, (await auth.GetCaptchaAsync()).Challenge.ExpiresInSeconds);
            svc.Answer = answer;

            var res = await auth.RegisterAsync(new RegisterInput
            {
                Username = "meo_moi", Password = "matkhau1", PasswordConfirm = "matkhau1", AgeConfirmed = true,
                CaptchaId = "c1", CaptchaCode = "1234",
            }, "dev1");
            Assert.Equal(RegisterStatus.Rejected, res.Status);
            Assert.Equal("captcha", res.Field);
            Assert.Equal("c2", res.NewCaptcha.Id);
            var sent = svc.Seen.Last().Payload.Value;
            Assert.Equal("1234", sent.GetProperty("captchaCode").GetString());
            Assert.True(sent.GetProperty("ageConfirmed").GetBoolean());

            // The dialog puts the refusal under the code box and clears its "creating" status line.
            var brand = Brand.Load();
            using var dlg = new RegisterForm(brand, Strings.Load(brand), auth, Config(), _ => { });
            await dlg.LoadCaptchaAsync();
            (dlg.UserText, dlg.PasswordText, dlg.ConfirmText, dlg.AgeChecked, dlg.CaptchaText) = ("meo_moi", "matkhau1", "matkhau1", true, "1234");
            await dlg.SubmitAsync();
            Assert.Equal(("Mã sai", ""), (dlg.FieldError("captcha"), dlg.StatusText));
        }
    }
}
