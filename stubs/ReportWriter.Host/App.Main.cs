// Stand-in for the Main that WPF generates from App.xaml (the application definition).
namespace BelneLia.RensaVex.ReportWriter
{
    public partial class App
    {
        /// <summary>
        /// Creates the application and runs it, as the generated entry point does.
        /// </summary>
        [System.STAThread]
        public static void Main()
        {
            var app = new App();
            app.Run();
        }
    }
}
