namespace AutoLuncher
{
    static class SystemController
    {
        public static void QuitSystem()
        {
            System.Diagnostics.Process.Start("shutdown.exe", "-s");
        }

        public static void ResetSystem()
        {
            System.Diagnostics.Process.Start("shutdown.exe", "-r");
        }
    }
}
