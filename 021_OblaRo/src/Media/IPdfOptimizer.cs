using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Media
{
    /// <summary>
    /// Interface for optimizing PDF files.
    /// </summary>
    public interface IPdfOptimizer
    {
        /// <summary>
        /// Optimizes the specified PDF file, storing the optimized output in <paramref name="outputPdfPath"/> and reporting progress via <paramref name="status"/>.
        /// </summary>
        Task Optimize(string inputPdfPath, string outputPdfPath, IExecutionStatus status);

        /// <summary>
        /// Optimizes the specified PDF file, storing the optimized output in
        /// <see cref="PdfOptimizerParameters.OutputPath"/> and reporting progress via
        /// <paramref name="status"/>.
        /// </summary>
        /// <param name="options">Must at least populate <see cref="PdfOptimizerParameters.InputPath"/>
        /// and <see cref="PdfOptimizerParameters.OutputPath"/> — other properties are have reasonable
        /// default values.</param>
        Task Optimize(PdfOptimizerParameters options, IExecutionStatus status);
    }
}
