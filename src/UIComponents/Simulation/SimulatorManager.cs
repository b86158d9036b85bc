/*
 * Defines the handler signatures for two events: a file finishing loading, and a simulation
 * failing with its error arguments.
 */
namespace Advanced.Simulation {
    using Advanced.Communication;
    using Advanced.Data;
    using Advanced.FileProcessing;
    using Advanced.Message;
    using Advanced.Simulation.Site;

    public delegate void FileLoadedEventHandler(object sender, FileLoadedEventArgs e);

    public delegate void SimulationFailedEventHandler(object sender, AdvancedErrorEventArgs e);
}
