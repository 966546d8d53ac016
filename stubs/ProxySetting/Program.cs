// Stand-in for the Console's proxy window (WPF, which does not run under Wine here): saves the
// runtime's own proxy setting for the current Windows user through TaltaTia.DraleTra, as that
// window does. Usage: ProxySetting.exe HOST PORT, or ProxySetting.exe off
var saved = args.Length == 2
    ? TaltaTia.DraleTra.SaveProxyData(true, args[0], int.Parse(args[1]), string.Empty, string.Empty)
    : TaltaTia.DraleTra.SaveProxyData(false, string.Empty, -1, string.Empty, string.Empty);
Console.WriteLine(saved ? "proxy setting saved" : "proxy setting not saved");
return saved ? 0 : 1;
