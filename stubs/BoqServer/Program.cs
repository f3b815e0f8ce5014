namespace BoqServer { internal static class Program { private static void Main() { } } }
