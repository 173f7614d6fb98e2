using System;

namespace ExcelDataReader.Log
{
    /// <summary>
    /// NOT PART OF PUBLIC API
    /// Creates <see cref="ILog"/> instances for given types.
    /// </summary>
    public interface ILogFactory
    {
        /// <summary>
        /// NOT PART OF PUBLIC API
        /// Creates an <see cref="ILog"/> for given Type.
        /// </summary>
        /// <param name="loggingType">The type.</param>
        /// <returns>The <see cref="ILog"/>.</returns>
        ILog Create(Type loggingType);
    }
}
