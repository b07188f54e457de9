using System;

namespace FTM.Data.DB
{
    public static class DbUtil
    {
        /// <summary>
        /// The database password of index n, from the environment variable FTM_DB_B{n} that the
        /// installation sets.
        /// </summary>
        public static string GetB(int n)
        {
            return Environment.GetEnvironmentVariable("FTM_DB_B" + n);
        }
    }
}
