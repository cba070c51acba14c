/*
 * Language tags use underscores, and ja has no region part; Uninitialized is 0.
 */
namespace Selbeto.Data.Enums {
    public enum LangEnum {
        Uninitialized,
        en_US,
        en_GB,
        fr_FR,
        de_DE,
        ja,
        ko_KR,
        zh_CN,
        es_ES,
        pt_PT
    }
}
