/*
 * Declares operations to write the policy store to a dump file, and to find, cap and delete old
 * dump files.
 */
using System;
using System.Collections.Generic;

namespace Torritix.Genoa.Agent.Plugin.PolicyManager.Interfaces
{
    public interface IPolicyDumpUtilities
    {
        int GetMaxPolicyDumpFiles();
        List<String> FindOldPolicyDumpFiles(String path, string fileNameFormat);
        void DeletePolicyDumpFile(String dumpFile);
        void DumpPolicyStoreToFile();
    }
}
