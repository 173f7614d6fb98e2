/*
 * Kinds of database the service works with, with Folder first as 0.
 */
using System;

namespace IDXService
{
    enum DatabaseType
    {
        Folder,
        Index,
        Statistics,
        StopWord,
    }
}
