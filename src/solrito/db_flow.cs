/*
 * Plain holder of four internal fields, with no behavior of its own.
 */
namespace solrito 
{
    class db_flow
    {
        internal int flow;
        internal string id;
        internal object value;
        internal bool pass;
    }
}
