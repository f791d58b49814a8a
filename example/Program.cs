// Placeholder; the host is being written.
internal static class Program { static void Main() { } }
