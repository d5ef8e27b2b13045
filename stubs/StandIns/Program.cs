// Starts the stand-ins: dotnet run --project stubs/StandIns -- <folder> [--smtp-port N]
// [--signin-port N] [--exchange-port N] [--crl-port N] [--user U] [--password P]; runs until stopped.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using StandIns;

if (args.Length == 0 || args.Length % 2 == 0)
{
    Console.Error.WriteLine("usage: StandIns <folder> [--smtp-port N] [--signin-port N] [--exchange-port N] [--crl-port N] [--user U] [--password P]");
    return 2;
}

var settings = new StandInSettings { Folder = args[0] };
for (var i = 1; i < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--smtp-port": settings.SmtpPort = int.Parse(args[i + 1]); break;
        case "--signin-port": settings.SignInPort = int.Parse(args[i + 1]); break;
        case "--exchange-port": settings.ExchangePort = int.Parse(args[i + 1]); break;
        case "--crl-port": settings.CrlPort = int.Parse(args[i + 1]); break;
        case "--user": settings.User = args[i + 1]; break;
        case "--password": settings.Password = args[i + 1]; break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}

using var servers = new StandInServers(settings);
Console.WriteLine($"SMTP (STARTTLS)      127.0.0.1:{servers.Smtp.Port}");
Console.WriteLine($"sign-in proxy        http://127.0.0.1:{servers.SignIn.Port}");
Console.WriteLine($"Exchange             {servers.Exchange.Url}");
Console.WriteLine($"CA revocation list   http://127.0.0.1:{servers.Ca.CrlPort}/ca.crl");
Console.WriteLine($"account              {settings.User} / {settings.Password}");
Console.WriteLine($"received items       {System.IO.Path.GetFullPath(settings.Folder)}");

var stop = new ManualResetEventSlim();
// Ctrl+C and SIGTERM are cancelled so that the program returns normally, and the using
// declarations then dispose the servers, which removes the CA from the Root store.
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
stop.Wait();
return 0;
