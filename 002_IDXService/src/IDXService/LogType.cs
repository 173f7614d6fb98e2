/*
 * Sources a log entry can be tagged with, with IndexingService as 0.
 */
namespace IDXService
{
    enum LogType
    {
        IndexingService,
        SearchService,
        Master,
        Statistics,
        SqlQueue,
        Optimizer
    }
}
