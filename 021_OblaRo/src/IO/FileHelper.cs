namespace OblaRo.IO
{
    public static class FileHelper
    {
        // "The process cannot access the file because it is being used by another process."
        private const int SharingViolationHResult = -2147024864;

        public static async Task DeleteWithRetries(string filePath, int retryMilliseconds = 1000, int timeoutMilliseconds = 10000)
        {
            // Null, blank or already missing paths count as done and return without error.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            void DeleteFile() => File.Delete(filePath);
            try
            {
                // Only a sharing violation is rewrapped, with the original kept as InnerException;
                // any other failure passes through unchanged.
                await TaskHelper.InvokeWithRetries(
                    DeleteFile,
                    onError: null,
                    retryMilliseconds: retryMilliseconds,
                    timeoutMilliseconds: timeoutMilliseconds,
                    maxAttempts: int.MaxValue);
            }
            catch (IOException ex) when (ex.HResult == SharingViolationHResult)
            {
                // Add more details to exception in case we catch
                // it above us and can provide a user message.
                throw new IOException("The file can't be deleted because it is open in another program.", ex);
            }
        }
    }
}
