// Stand-in for the maker's HP.SSF.Common controller framework (not to be had): only what the
// ELRITRA controllers call.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Web;

namespace HP.SSF.Common
{
    public interface IController
    {
        object DefaultAction();
        HttpListenerRequest Request { get; }
    }

    public class ScanResult
    {
        public int Progress;
        public DateTime Time;
        public object Results;
    }

    public interface ICache<T>
    {
        T Get(string key);
        void Set(string key, T value);
    }

    public abstract class Controller<T> : IController where T : new()
    {
        private readonly ICache<ScanResult> cache;
        private ScanResult result;

        protected Controller(string queryString, ICache<ScanResult> cache, HttpListenerRequest request)
        {
            this.cache = cache;
            Request = request;
            Param = new T();
            NameValueCollection query = HttpUtility.ParseQueryString(queryString ?? string.Empty);
            foreach (var prop in typeof(T).GetProperties())
            {
                string value = query[prop.Name];
                if (value == null || !prop.CanWrite) continue;
                if (prop.PropertyType == typeof(int)) prop.SetValue(Param, int.Parse(value));
                else if (prop.PropertyType == typeof(bool)) prop.SetValue(Param, bool.Parse(value));
                else if (prop.PropertyType == typeof(string)) prop.SetValue(Param, value);
            }
        }

        public T Param { get; set; }
        public HttpListenerRequest Request { get; private set; }

        public abstract void Run();
        protected abstract string GetKey();

        protected void SetResults(int progress, DateTime time, object results)
        {
            result = new ScanResult { Progress = progress, Time = time, Results = results };
            if (cache != null) cache.Set(GetKey(), result);
        }

        public virtual object DefaultAction()
        {
            Run();
            return result == null ? null : result.Results;
        }
    }
}

namespace HP.SSF.WebService { }

namespace HP.SSF.WebService.Models
{
    public class VersionResult
    {
        public VersionResult() { }
        public VersionResult(string version) { Version = version; }
        public string Version { get; set; }
    }
}
