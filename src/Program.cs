/*
 * Loads the host's configuration, registers an observer that prints each notified subject as a
 * console line, then runs the host.
 */
namespace PrideTix
{
    using System;

    public class Program : IMyObserver
    {
        public static void Main(string[] args)
        {
            ThreadHost host = new ThreadHost();
            host.loadConfig();
            host.addObserver(new Program());
            host.execute();
        }

        public void notify(string subject)
        {
            Console.WriteLine(subject);
        }
    }
}
