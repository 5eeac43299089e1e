namespace JollySaver
{
    internal class Mesh
    {
        /// <summary>
        /// GL object handles for the vertex array, vertex buffer and per-instance buffer.
        /// </summary>
        public uint Vao, Vbo, InstanceVbo;
        public int Verts;
        /// <summary>
        /// Normalising scale for the model.
        /// </summary>
        public float Norm;
    }
}
