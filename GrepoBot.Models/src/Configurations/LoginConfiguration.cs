using ReactiveUI;

namespace GrepoBot.Models.Configurations
{
    /// <summary>
    /// Login options. None of these setters request a save; they only notify bindings.
    /// </summary>
    public class LoginConfiguration : ConfigurationBase
    {
        private string passwordHash = string.Empty;
        private bool rememberMe;
        private string username = string.Empty;
        private int worldNumber;
        private string worldServer = string.Empty;

        public string PasswordHash
        {
            get => passwordHash;
            set => this.RaiseAndSetIfChanged(ref passwordHash, value);
        }

        public bool RememberMe
        {
            get => rememberMe;
            set => this.RaiseAndSetIfChanged(ref rememberMe, value);
        }

        public string Username
        {
            get => username;
            set => this.RaiseAndSetIfChanged(ref username, value);
        }

        public int WorldNumber
        {
            get => worldNumber;
            set => this.RaiseAndSetIfChanged(ref worldNumber, value);
        }

        public string WorldServer
        {
            get => worldServer;
            set => this.RaiseAndSetIfChanged(ref worldServer, value);
        }
    }
}
