/*
 * Loads an assembly by name and creates the type whose full name is the assembly name, a dot and
 * typeName (My.Lib and Foo give My.Lib.Foo), then casts it to T.
 */
namespace JALMENIA.ApplicationStandard.Util
{
    public class Factory<T>
    {
        public static T CreateInstance(string assemblyString, string typeName)
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.Load(assemblyString);
            string completeName = assemblyString + "." + typeName;

            return (T)assembly.CreateInstance(completeName);
        }
    }
}
