namespace SshClient.Console.Core;

/// <summary>Type d'un host : transport SSH ou container LXD.</summary>
public enum HostTypeEnum
{
    Ssh,
    Lxd,
}

/// <summary>Méthode d'authentification d'une identité.</summary>
public enum AuthMethodEnum
{
    PrivateKey,
    Password,
}

/// <summary>Direction d'un transfert.</summary>
public enum TransferDirectionEnum
{
    Upload,
    Download,
}

/// <summary>Décision de la politique locale pour une opération.</summary>
public enum PolicyDecisionEnum
{
    /// <summary>
    /// Unknown sits between Allow and Deny as a third outcome rather than counting as either.
    /// </summary>
    Allow,
    Unknown,
    Deny,
}

/// <summary>Niveau d'un fichier de configuration dans la cascade globale.</summary>
public enum ConfigRootSourceEnum
{
    Override,
    Environment,
    Local,
    Home,
}

/// <summary>Type d'un événement inscrit dans une session.</summary>
public enum SessionEventTypeEnum
{
    /// <summary>
    /// Marks the opening of a session in its event record; SessionEnded closes it.
    /// </summary>
    SessionStarted,
    Exec,
    Transfer,
    SessionEnded,
}

/// <summary>État d'une session : active, expirée par inactivité ou terminée.</summary>
public enum SessionStateEnum
{
    /// <summary>
    /// Active and Expired depend on the inactivity window and the current time; Ended comes from an
    /// explicit end.
    /// </summary>
    Active,
    Expired,
    Ended,
}
