/*
 * Author filters for associations; Uninitialized is 0, the default of an unset field.
 */
namespace Selbeto.Data.Enums {
    public enum AssociationAuthorFilterEnum {
        Uninitialized,
        AssociationsCreatedByAnyone,
        AssociationsCreatedForMyThemes,
        AssociationsCreatedByMe
    }
}
