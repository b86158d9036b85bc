/*
 * Holds a file name with two flags, one for cancellation and one for success.
 */
namespace Advanced.Simulation
{
    public class FileLoadedEventArgs
    {
        public string FileName { get; set; }
        public bool Cancelled { get; set; }
        public bool Success { get; set; }
    }
}
