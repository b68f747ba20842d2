using System;

namespace MapasLotes
{
    /// <summary>
    /// Factory para crear entidades geográficas según el tipo de destino.
    /// Tipo 1 = FRACCION, tipo 2 = MANZANA, tipo 3 = LOTE.
    /// </summary>
    public static class GeoEntityFactory
    {
        /// <summary>
        /// Crea la entidad geográfica según TIPO_DESTINO.
        /// Tipo 1 = FRACCION, tipo 2 = MANZANA, tipo 3 = LOTE.
        /// </summary>
        public static IGeoEntity Crear(int tipo, string dsnPath, string empId, string fracId, string manzId, string loteId)
        {
            // Every id is trimmed and null becomes empty here, so the entity constructors and the
            // ODBC parameters never receive null or padded keys.
            dsnPath = (dsnPath ?? string.Empty).Trim();
            empId = (empId ?? string.Empty).Trim();
            fracId = (fracId ?? string.Empty).Trim();
            manzId = (manzId ?? string.Empty).Trim();
            loteId = (loteId ?? string.Empty).Trim();

            // Codes 1, 2 and 3 are the only accepted values; anything else, including 0, throws
            // rather than returning null.
            switch (tipo)
            {
                case 1: return new FraccionEntity(dsnPath, empId, fracId);
                case 2: return new ManzanaEntity(dsnPath, empId, fracId, manzId);
                case 3: return new LoteEntity(dsnPath, empId, fracId, manzId, loteId);

                default:
                    throw new NotSupportedException("Tipo de destino no soportado: " + tipo);
            }
        }

        /// <summary>
        /// OBSOLETO: Mantener apenas hasta retirar todas las referencias a oriId.
        /// </summary>
        [Obsolete("Usar GeoEntityFactory.Crear(int tipo, string dsnPath, string empId, string fracId, string manzId, string loteId).")]
        public static IGeoEntity CrearLegacy(int oriId, string dsnPath, string empId, string fracId, string manzId, string idLote)
        {
            // Forwards to Crear, blanking the ids that a lower level does not use, so a block
            // never carries a lot id and a subdivision carries neither.
            switch (oriId)
            {
                case 1: return Crear(1, dsnPath, empId, fracId, "", "");
                case 2: return Crear(2, dsnPath, empId, fracId, manzId, "");
                case 3: return Crear(3, dsnPath, empId, fracId, manzId, idLote);

                default:
                    throw new NotSupportedException("Origen no soportado: " + oriId);
            }
        }
    }
}
