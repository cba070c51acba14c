/*
 * Exception built from a parent and a child type name and value. All four are stored in fields and
 * written into the message, for example ParentType: A - ChildType: B - parentValue: 1 -
 * childValue: 2.
 */
using System;

namespace Common.Persistence.Sqlite.Exceptions
{
    public class SqlInheritanceConsistencyException : Exception
    {
        private object _childValue;
        private string _childType;

        private object _parentValue;
        private string _parentType;

        public SqlInheritanceConsistencyException(string parentType, string childType, object parentValue,
            object childValue) : base($"ParentType: {parentType} - ChildType: {childType} - parentValue: {parentValue} - childValue: {childValue}")
        {
            _parentType = parentType;
            _childType = childType;
            _parentValue = parentValue;
            _childValue = childValue;
        }
    }
}
