/*
 * Three kinds of profile rule target: file, folder, file type.
 */
using System;
using SOLMEZA.WebLib.Object;

namespace SOLMEZA.WebLib.Object
{
    public enum ProfileRuleType
    {
        File,
        Folder,
        FileType
    }
}
