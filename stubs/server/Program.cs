// Стенд (stand-in) собственного сервера VALBEREL — НЕ настоящий сервер. Отвечает на все HTTP-запросы приложения
// на этой машине, держит состояние в памяти, а распознавание, обработку и перевод заменяет ответами,
// вычисленными из запроса. Запуск:
//   dotnet run --project stubs/server -- --urls http://127.0.0.1:5080 [--update-zip app.zip --update-version 2.1.0 --update-notes "..."]
// и в окружении приложения VALBEREL_API_BASE_URL=http://127.0.0.1:5080.
using VALBEREL.Server;

string? Arg(string name)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}

var options = new StandInOptions
{
    UpdateZipPath = Arg("--update-zip"),
    UpdateVersion = Arg("--update-version"),
    UpdateReleaseNotes = Arg("--update-notes"),
};
StandInServer.Build(args, options, out _).Run();
