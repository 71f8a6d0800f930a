/*
 * Stand-in for the game client, Game.Client.exe: the renderer the launcher starts from its game
 * folder. The real client is not part of this repository and is not rebuilt here; this one only
 * lets the launcher's download and play steps run end to end. It takes the launcher's arguments
 * (--online --backend URL), says what it was given, and exits with 0, which the launcher shows as
 * a normal end.
 */
var online = args.Contains("--online");
var flag = Array.IndexOf(args, "--backend");
var backend = flag >= 0 && flag + 1 < args.Length ? args[flag + 1] : "(none)";
Console.WriteLine($"Game.Client stand-in: online={online}, backend={backend}, arguments: {string.Join(' ', args)}");
return 0;
