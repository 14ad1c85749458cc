namespace MatrixUtils
{
    public static class MatrixRescale
    {
        // Regla de remuestreo al cambiar el tamaño de celda
        public enum MatrixRescaleMode
        {
            // media de los valores no nulos de las celdas origen que caen en la nueva celda
            Mean,
            // valor de la celda origen que contiene el centro de la nueva celda
            Nearest
        }
    }

    public static class MatrixTransformValue
    {
        // Operaciones logicas (celda != 0 es verdadero) con un valor
        public enum MatrixTransformValueOp
        {
            And,
            Or,
            Not
        }
    }
}
