namespace Integrity {
    // Its arguments are encoded texts of the product. They are not decoded here: each is handed
    // back unchanged as a placeholder for the hidden text, as the string table does.
    internal static class AdminKey {
        internal static string SharedS(string encoded) { return encoded; }
    }
}
