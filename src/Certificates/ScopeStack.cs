/*
 * Keeps nested scopes of NamespaceDeclaration entries and creates a scope's list only when
 * something is added to it. PushScope just counts pending empty scopes; Add turns pending scopes
 * into null placeholders plus one real list; PopScope undoes either kind; FindByName searches the
 * innermost scope first.
 */
using System;
using System.Collections.Generic;

namespace Certificates
{
	internal class ScopeStack
	{
		public IList<NamespaceDeclaration> GetItems()
		{
			return this._currentScope;
		}
	public void Reset()
	{
		_scopes.Clear();
		_currentScope = null;
		_emptyScopes = 0;
	}
	public void Add(NamespaceDeclaration e)
	{
		if (_currentScope == null)
		{
			// Example: after three PushScope calls, Add appends two nulls and a new list. After
			// popping back onto a null placeholder, Add fills that slot instead of appending.
			bool fillPlaceholder = _emptyScopes == 0 && _scopes.Count > 0 && _scopes[_scopes.Count - 1] == null;
			if (_emptyScopes > 0)
			{
				for (int i = 0; i < _emptyScopes - 1; i++)
				{
					_scopes.Add(null);
				}
				_emptyScopes = 0;
			}
			_currentScope = new List<NamespaceDeclaration>();
			if (fillPlaceholder)
			{
				_scopes[_scopes.Count - 1] = _currentScope;
			}
			else
			{
				_scopes.Add(_currentScope);
			}
		}
		_currentScope.Add(e);
	}
	public void PushScope()
	{
		_currentScope = null;
		_emptyScopes++;
	}
	public void PopScope()
	{
		bool flag = false;
		if (_emptyScopes > 0)
		{
			_emptyScopes--;
			if (_emptyScopes != 0)
			{
				return;
			}
			// The last pending scope never got an entry in _scopes, so nothing is removed; the
			// current scope reverts to the top entry, which may be a null placeholder.
			flag = true;
		}
		int num = _scopes.Count;
		if (!flag && num > 0)
		{
			num--;
			_scopes.RemoveAt(num);
		}
		_currentScope = ((num > 0) ? _scopes[num - 1] : null);
	}
	public NamespaceDeclaration FindByName(string e)
	{
		if (e == null)
		{
			e = "";
		}
		// Returns the first declaration whose prefix equals the name, scanning scopes from
		// innermost outward and each scope in insertion order; a null name searches for the empty
		// prefix.
		for (int i = _scopes.Count - 1; i >= 0; i--)
		{
			IList<NamespaceDeclaration> list = _scopes[i];
			if (list != null)
			{
				for (int j = 0; j < list.Count; j++)
				{
					NamespaceDeclaration @as = list[j];
					if (e.Equals(@as.GetPrefix()))
					{
						return @as;
					}
				}
			}
		}
		return null;
	}
		private IList<NamespaceDeclaration> _currentScope;

		private int _emptyScopes;

		private IList<IList<NamespaceDeclaration>> _scopes = new List<IList<NamespaceDeclaration>>();
	}
}
