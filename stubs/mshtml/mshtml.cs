// Stand-in for the browser's interop library (mshtml), holding only the types CommentListBox
// names, so the program builds where Internet Explorer's engine is absent. Build-only.
namespace mshtml
{
	public interface IHTMLElement
	{
	}

	public interface IHTMLDOMNode
	{
		object childNodes { get; }
		IHTMLDOMNode removeChild( IHTMLDOMNode oldChild );
	}

	public interface IHTMLDOMChildrenCollection
	{
		int length { get; }
		object item( int index );
	}

	public interface HTMLDocument
	{
		IHTMLElement getElementById( string v );
	}
}
