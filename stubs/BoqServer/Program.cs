// Stand-in for the office BOQ server and the cloud sign-in service: starts StandInServer by hand.
namespace BoqServer
{
    internal static class Program
    {
        /// <summary><c>BoqServer.exe [port]</c>: serve on 127.0.0.1 (a free port when none is given) until Ctrl+C.</summary>
        private static void Main(string[] args)
        {
            StandInServer server = StandInServer.Start(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine(server.BaseUrl);
            Console.WriteLine("Office: DALNEVEX_BOQ_API_URL=" + server.BaseUrl + "   Cloud: boq-settings.json \"supabaseUrl\": \"" + server.BaseUrl + "\" (any non-empty supabaseKey)");
            Console.WriteLine("Sign-in: any e-mail with a non-empty password. Stop with Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
