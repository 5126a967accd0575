// Replacement of the maker's SolraDex.AgyoPrivacy library: one instance of T, made once.
namespace SolraDex.AgyoPrivacy.Fwk
{
    public class Singleton<T> where T : class, new()
    {
        private static readonly T instance = new T();

        public static T Instance
        {
            get
            {
                return instance;
            }
        }
    }
}
