/*
 * Callback signature that receives an item together with one tag specification.
 */
namespace Obriren.Items
{
    public delegate void ItemRule(
        Item item,
        ItemTagSpec tagSpec
    );
}
