<?xml version="1.0" encoding="utf-8"?>
<!-- Parameter (and user set) file to CSV: one line per attribute of each item. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="/">
    <xsl:text>Module;Table;Row;Attribute;Value&#10;</xsl:text>
    <xsl:for-each select="//Item/ItemAttribute">
      <xsl:value-of select="concat(../@Module, ';', ../@Table, ';', ../@Row, ';', Name, ';', Value, '&#10;')"/>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
