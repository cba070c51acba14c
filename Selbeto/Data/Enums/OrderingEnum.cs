/*
 * Members hold character codes, so A is 'a' (97) and Z is 'z' (122); only Uninitialized is 0.
 */
namespace Selbeto.Data.Enums {
    public enum OrderingEnum {
        Uninitialized,
        A = 'a',
        Z = 'z',
        C = 'c',
        R = 'r',
        F = 'f'
    }
}
