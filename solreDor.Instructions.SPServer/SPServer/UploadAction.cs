/*
 * Enumerates two upload stages: Prepare (value 0) and Upload (value 1).
 */
namespace solreDor.Instructions.SPServer
{
    public enum UploadAction
    {
        Prepare,
        Upload
    }
}
