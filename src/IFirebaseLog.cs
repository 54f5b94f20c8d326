namespace Firebase.Cloud.Messaging
{
    /// <summary>
    /// The log that the library writes to, at three levels.
    /// </summary>
    public interface IFirebaseLog
    {
        void Error(string logText);

        void Info(string logText);

        void Warn(string logText);
    }
}
