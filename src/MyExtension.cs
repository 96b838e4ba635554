/*
 * Extension methods that serialize any object to JSON and parse JSON into a given type with
 * JavaScriptSerializer, raising its length limit; a null object gives an empty string.
 */
using System.Web.Script.Serialization;


public static class MyExtension
{
    public static string ToMyJson(this object obj)
    {
        if (obj == null) return string.Empty;
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = 500000000;
        return serializer.Serialize(obj);
    }

    public static T FromMyJson<T>(this object obj, string jsonstring)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();

        serializer.MaxJsonLength = 500000000;
        return serializer.Deserialize<T>(jsonstring);
    }
}
