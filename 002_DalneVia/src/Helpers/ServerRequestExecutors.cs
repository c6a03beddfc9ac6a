using System;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Answers an SQL select on the local database.
    /// </summary>
    public class SQLRequestExecutor : BaseServerRequestExecutor
    {
        protected override string InternalExecute()
        {
            throw new NotImplementedException("see issue 10");
        }
    }

    /// <summary>
    /// Answers the information of a local file.
    /// </summary>
    public class FileInfoRequestExecutor : BaseServerRequestExecutor
    {
        protected override string InternalExecute()
        {
            throw new NotImplementedException("see issue 10");
        }
    }

    /// <summary>
    /// Answers a registry value.
    /// </summary>
    public class RegistryRequestExecutor : BaseServerRequestExecutor
    {
        protected override string InternalExecute()
        {
            throw new NotImplementedException("see issue 10");
        }
    }

    /// <summary>
    /// Answers an Active Directory query.
    /// </summary>
    public class ActiveDirectoryRequestExecutor : BaseServerRequestExecutor
    {
        protected override string InternalExecute()
        {
            throw new NotImplementedException("see issue 10");
        }
    }
}
