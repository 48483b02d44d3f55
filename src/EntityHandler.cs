/*
 * Copies property values between objects by reflection and builds a preset comparer from the
 * Compare-NET-Objects library. CopyObjToObj writes each matching property onto the target in
 * place. CopyListToList creates one target per source item and runs it through CopyObjToObj.
 */
using KellermanSoftware.CompareNetObjects;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TALVARIO.Util
{
    /// <summary>
    /// 엔티티 유틸리티 
    /// </summary>
    public class EntityHandler
    {
        /// <summary>
        /// Object -> Object 복제
        /// </summary>
        public static Q CopyObjToObj<T, Q>(T fromObj, Q toObj)
        {
            PropertyInfo[] props = fromObj.GetType().GetProperties();
            PropertyInfo prop = null;
            Type toType = toObj.GetType();
            object obj;

            //Update된 다건쿼리 유무값 업데이트 리스트 체크 (Null 값 설정)
            List<string> updateFields = null;
            // If T declares an UpdateList property holding a List<string>, its names mark the
            // properties whose null values are still copied; otherwise nulls never overwrite the
            // target.
            var updateFieldProp = typeof(T).GetProperty("UpdateList");
            if (updateFieldProp != null)
            {
                updateFields = updateFieldProp.GetValue(fromObj, null) as List<string>;
            }
            //Null 값 체크
            foreach (PropertyInfo property in props)
            {
                // List<> properties are never copied, and that includes UpdateList itself.
                if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    continue;
                }

                obj = null;
                prop = toType.GetProperty(property.Name);
                // Only a property with the same name and exactly the same type on the target is
                // written. For example, a null Name is copied only when UpdateList contains
                // "Name".
                if (prop != null && property.PropertyType == prop.PropertyType)
                {
                    obj = property.GetValue(fromObj, null);

                    if (obj == null && updateFields != null && updateFields.Exists(a => a == property.Name))
                    {                        
                        prop.SetValue(toObj, obj, null);
                    }
                    else if (obj != null)
                    {                        
                        prop.SetValue(toObj, obj, null);
                    }
                }
            }
            return toObj;
        }
        /// <summary>
        ///  List<T> -> List<Q>
        /// </summary>
        public static List<Q> CopyListToList<T, Q>(List<T> fromList, Assembly? assembly = null)
        {
            List<Q> toList = new List<Q>();

            T fromObj;
            Q toObj;

            for (int i = 0; i < fromList.Count; i++)
            {
                fromObj = fromList[i];
                   
                // Q is created by its full name from the source item's assembly unless another
                // assembly is given. So Q must be defined in that assembly and have a public
                // parameterless constructor.
                if (assembly == null) toObj = (Q)fromObj.GetType().Assembly.CreateInstance(typeof(Q).FullName);
                else toObj = (Q)assembly.CreateInstance(typeof(Q).FullName);

                toObj = CopyObjToObj<T, Q>(fromList[i], toObj);
                toList.Add(toObj);
            }
            return toList;
        }

        #region Comparator (Comparator 비교 - 데이터 검증 해당 프로젝트 배치 필요)
        /// <summary>
        /// 비교 생성 객체 반환
        /// (KellermanSoftware.Compare-NET-Objects)
        /// </summary>
        /// <returns></returns>
        public static CompareLogic CreateComparator(bool compareChildren = false)
        {
            CompareLogic comparator = new CompareLogic();
            // The returned comparer stops after ten differences and does not descend into child
            // objects.
            comparator.Config.MaxDifferences = 10;
            comparator.Config.CompareChildren = false; //Child 엔티티 비교 제거
            return comparator;
        }
        #endregion
    }
}
