/*
 * Synchronous contract that Program.cs binds to RequestData, whose methods send HTTP requests.
 */
namespace Beltaro.Erp.RequestApi
{
    public interface IRequestData
    {
        string Post(string url_, string json_, string token_);
        void Delete(string url_, string token_);
    }
}
