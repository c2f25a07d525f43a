// Sostituto locale dei server EvviRia, dell'assistente e del CDN dei santini (vedi EvviRiaLocale.cs).
// dotnet run --project stubs/EvviRia -- --porta 5098
var porta = int.TryParse(args.SkipWhile(a => a != "--porta").Skip(1).FirstOrDefault(), out var p) ? p : 5098;
EvviRia.EvviRiaLocale.Crea(args, porta).Run();
