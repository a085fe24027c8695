// A stand-in for the game vendor's setup (win-Setup.exe), which is not here:
// with --installto <folder> it creates the folder and writes installed.txt
// there holding the arguments it got; other arguments exit non-zero.
if (args.Length != 2 || args[0] != "--installto") return 1;
Directory.CreateDirectory(args[1]);
File.WriteAllText(Path.Combine(args[1], "installed.txt"), string.Join(" ", args));
return 0;
