namespace HanukkahSaver
{
    // One 3D mesh uploaded to the GPU
    class Mesh
    {
        public uint Vao, Vbo, Ibo;
        public int Verts;
        public float Norm;
    }
}
