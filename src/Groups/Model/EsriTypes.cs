/*
 * Field type codes whose values 0 through 12 are set explicitly, so reordering members does not
 * change any member's number.
 */
namespace roustabout.Groups.Model
{
    public enum EsriTypes
    {
        esriFieldTypeBlob = 0,
        esriFieldTypeDate = 1,
        esriFieldTypeDouble = 2,
        esriFieldTypeGeometry = 3,
        esriFieldTypeGlobalID = 4,
        esriFieldTypeGUID = 5,
        esriFieldTypeInteger = 6,
        esriFieldTypeOID = 7,
        esriFieldTypeRaster = 8,
        esriFieldTypeSingle = 9,
        esriFieldTypeSmallInteger = 10,
        esriFieldTypeString = 11,
        esriFieldTypeXML = 12,
    }
}
