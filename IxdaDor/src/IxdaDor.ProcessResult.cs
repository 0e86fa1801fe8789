/*
 * Holds one external run's captured output and error text, its exit code, the write authorization
 * and the refusal reason.
 */
namespace IxdaDor
{
    public sealed class ProcessResult
    {
        public string Output { get; set; }
        public string Error { get; set; }
        public int ExitCode { get; set; }
        public bool WriteAuthorized { get; set; }
        public string Refusal { get; set; }
    }
}
