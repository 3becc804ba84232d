namespace MDriven.MDrivenServer
{
    /// <summary>
    /// The database slots of the server. 0 means a slot that was not recognised. The admin database and
    /// the app slot A0 are named several ways by the callers; those names are aliases with equal values.
    /// </summary>
    public enum DatabaseIdentity
    {
        Unknown = 0,
        Admin = 1,
        admin = Admin,
        EmbeddedDB = Admin,
        A0 = 2,
        App0 = A0,
        AppDB = A0,
        ApplicationDB = A0,
        MainDatabase = A0,
        MDrivenSolutionModel = A0,
        Local_1 = A0,
        A1 = 3,
        A2 = 4,
    }
}
