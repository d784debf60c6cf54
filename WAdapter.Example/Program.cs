using System;

namespace WAdapter.Example
{
    /// Creates a TokenProvider from the token given, prints it, sets a new one and prints each change notification.
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var provider = new TokenProvider(args[0]))
            {
                Console.WriteLine($"Token: {provider.AuthenticationToken}");
                provider.PropertyChanged += (sender, e) => Console.WriteLine($"{e.PropertyName} changed: {provider.AuthenticationToken}");
                provider.AuthenticationToken = "second-token";
            }
        }
    }
}
