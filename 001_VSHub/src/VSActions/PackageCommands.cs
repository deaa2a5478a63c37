namespace VSActions
{
    public static class PackageCommands { }
}
