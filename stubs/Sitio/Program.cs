// Stand-in for the sales site (www.obvevo.com), which can't be reached from here: the login page,
// the login address, the credentials transfer by disk serial, and the logo and update feed as static
// files from wwwroot. Users and machines come from the data file named by OBVEVO_SITIO_DATOS.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
string archivoDatos = Environment.GetEnvironmentVariable("OBVEVO_SITIO_DATOS") ?? Path.Combine(AppContext.BaseDirectory, "datos.json");
JsonNode Datos() => JsonNode.Parse(File.ReadAllText(archivoDatos))!;

const string paginaLogin = """
<!DOCTYPE html><html><head><meta charset="utf-8"><title>ObveVo</title></head><body>
<form onsubmit="entrar();return false;">
<input id="usuario" name="usuario"> <input id="password" name="password" type="password"> <button>Entrar</button>
</form><div id="respuesta"></div>
<script>
function entrar(){chrome.webview.postMessage(JSON.stringify({head:'login',body:JSON.stringify({usuario:usuario.value,password:password.value,mipath:location.origin+'/sistema/login.php'})}));}
function receptor(texto){document.getElementById('respuesta').innerHTML=texto;}
</script></body></html>
""";

app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true });
app.MapGet("/sistema/indexinh-nueva.php", () => Results.Content(paginaLogin, "text/html; charset=utf-8"));
app.MapPost("/sistema/login.php", async (HttpRequest peticion) =>
{
    var campos = await peticion.ReadFormAsync();
    string usuario = campos["usuario"].ToString();
    if ((string?)Datos()["usuarios"]?[usuario] != campos["password"].ToString() || usuario.Length == 0)
    {
        return Results.Text("Error: usuario o contraseña incorrectos");
    }
    string token = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(usuario + "|" + campos["serial"] + "|" + DateTime.UtcNow.Ticks)));
    return Results.Text("<a href=\"verificars.php?token=" + token + "\">Continuar</a>");
});
app.MapPost("/sistema/app_transferencia.php", async (HttpRequest peticion) =>
{
    var campos = await peticion.ReadFormAsync();
    JsonNode datos = Datos();
    string? usuario = (string?)datos["equipos"]?[campos["serial"].ToString()];
    return usuario == null ? Results.Json(new { ok = 0 }) : Results.Json(new { ok = 1, u = usuario, p = (string?)datos["usuarios"]?[usuario] });
});
app.Run();
