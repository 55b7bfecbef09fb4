// Stand-in for the hidden string table: the real one holds the program's texts encoded.
// This one decodes nothing and gives back each id as text.
namespace EmbeddedResources
{
    public static class StringTable
    {
        public static string GetString(int id)
        {
            return id.ToString();
        }
    }
}
